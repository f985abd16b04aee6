/*
 * Implements a WPF screen for foreign-currency revaluation. The user picks an as-of date, and a
 * preview from CurrencyRevaluationService fills an editable grid whose per-row apply checkbox
 * drives live gain, loss and net totals. Posting needs confirmation and an optional approval
 * callback. It then rebuilds the preview on a background thread, re-applies the user's row choices
 * by account and branch key, and posts. A history grid lists past runs, and a posted run can be
 * reversed after confirmation, a reason prompt and approval. A shared _busy flag set through
 * SetBusy blocks overlapping preview, post and reverse work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>
    /// Native WPF currency-revaluation surface: preview run → result grid with a per-row apply checkbox →
    /// confirmation and approval → posting of the revaluation run; past runs can be reversed.
    /// </summary>
    public sealed class CurrencyRevaluationWpfSurface : UserControl
    {
        /// <summary>
        /// Passed unchanged to Post and ReverseRun, so the service records who posted or reversed a
        /// run.
        /// </summary>
        private readonly int _userId;
        private readonly bool _canPost;
        /// <summary>
        /// Takes a title and a message and returns false to abort; both PostAsync and
        /// OnReverseAsync stop silently when it declines.
        /// </summary>
        private readonly Func<string, string, bool> _confirm;
        /// <summary>
        /// Optional second gate after confirmation; when null the approval step is skipped
        /// entirely, and when it returns false the action is abandoned with a toast.
        /// </summary>
        private readonly Func<string, bool> _mandatoryApproval;
        private readonly bool _canReverse;
        /// <summary>
        /// Optional reason dialog given a title and a default text; a null result means the user
        /// cancelled, and blank text falls back to the system reason.
        /// </summary>
        private readonly Func<string, string, string> _reasonPrompt;
        /// <summary>
        /// One service instance is shared by every operation, and its MissingRateCurrencies and
        /// Excluded* lists are read after each BuildPreview call.
        /// </summary>
        private readonly CurrencyRevaluationService _service = new CurrencyRevaluationService(null);
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        private DatePicker _dtAsOf;
        private TextBox _txtNotes;
        private DataGrid _grid;
        private Button _btnPreview, _btnPost, _btnAll, _btnNone;
        private TextBlock _statAccounts, _statSelected, _statGain, _statLoss, _statNet, _hintNet;
        private Border _warnBar;
        private TextBlock _warnText;
        private Border _advanceBar;
        private TextBlock _advanceText;
        private DataGrid _historyGrid;
        private Button _btnReverse, _btnRefreshHistory;

        /// <summary>
        /// Last run history loaded by LoadHistory; OnReverseAsync falls back to it when no history
        /// row is selected.
        /// </summary>
        private DataTable _history;
        /// <summary>
        /// Current preview table bound to the result grid; its Apply column holds the user's
        /// checkbox choices, and it stays null until the first successful preview.
        /// </summary>
        private DataTable _preview;
        /// <summary>
        /// Fiscal year resolved from the as-of date; copied into a local before each Task.Run so
        /// the background work uses the value seen when the action started.
        /// </summary>
        private int _fiscalYearId;
        /// <summary>
        /// Re-entrancy guard checked at the start of preview, post and reverse; it is only changed
        /// through SetBusy so the buttons stay in step with it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Extra column added to the service's preview table by FillBookRates; it is not shown as a
        /// grid column here.
        /// </summary>
        private const string BookRateColumn = "BookRate";

        public CurrencyRevaluationWpfSurface(int userId, bool canPost,
            Func<string, string, bool> confirm, Func<string, bool> mandatoryApproval,
            bool canReverse = false, Func<string, string, string> reasonPrompt = null)
        {
            _userId = userId;
            _canPost = canPost;
            _confirm = confirm;
            _mandatoryApproval = mandatoryApproval;
            _canReverse = canReverse;
            _reasonPrompt = reasonPrompt;
            // Right-to-left layout for the whole surface; the date picker and labels override
            // alignment individually.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            // All controls exist once the constructor returns, but no data is loaded until
            // InitializeSurface is called.
            BuildUi();
        }

        /// <summary>
        /// Ensures schema, defaults the as-of date, resolves the fiscal year and loads the history grid.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                // Schema is ensured first because the fiscal-year lookup and history query both
                // depend on it; any failure here aborts the remaining steps and is shown as one
                // load error.
                _service.EnsureSchema();
                // Assigning the same date that BuildFilters already set may not raise
                // SelectedDateChanged, which is why ResolveFiscalYear is called explicitly next.
                _dtAsOf.SelectedDate = DateTime.Today;
                ResolveFiscalYear();
                LoadHistory();
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("Currency.Revaluation.Load"), ModernUi.T("Currency.Revaluation.LoadFailed"));
            }
        }

        // ------------------------------------------------------------------
        // UI construction
        // ------------------------------------------------------------------

        private void BuildUi()
        {
            // Six rows: filters, warning bars, stats, the star-sized result grid that takes the
            // spare height, history, and the toast strip.
            var root = new Grid { Background = FormKit.SoftBackgroundBrush() };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // filters
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // warning + advance bars
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // stats
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // grid
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // history
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // toast

            // Filters have no Grid.Row set, so they sit in row 0 by default.
            root.Children.Add(BuildFilters());

            // Both bars start collapsed and are stacked in one row, so each takes space only when
            // its warning method makes it visible.
            _warnBar = BuildWarningBar();
            _advanceBar = BuildAdvanceBar();
            var barStack = new StackPanel { Orientation = Orientation.Vertical };
            barStack.Children.Add(_warnBar);
            barStack.Children.Add(_advanceBar);
            Grid.SetRow(barStack, 1);
            root.Children.Add(barStack);

            var stats = BuildStats();
            Grid.SetRow(stats, 2);
            root.Children.Add(stats);

            var grid = BuildResultGrid();
            Grid.SetRow(grid, 3);
            root.Children.Add(grid);

            var history = BuildHistorySection();
            Grid.SetRow(history, 4);
            root.Children.Add(history);

            // The toast root comes from the shared Toast instance, so Show calls anywhere in the
            // class render in this bottom row.
            Grid.SetRow(_toast.Root, 5);
            root.Children.Add(_toast.Root);

            Content = root;
        }

        /// <summary>Historical runs section — header with action buttons + a DataGrid in a card.</summary>
        private UIElement BuildHistorySection()
        {
            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // In right-to-left flow, docking the buttons Left places them on the leading side, and
            // LastChildFill lets the title take the rest of the header.
            var header = new DockPanel { LastChildFill = true, Margin = new Thickness(4, 0, 4, 6) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Left);
            _btnRefreshHistory = FormKit.OutlineActionButton(ModernUi.T("Action.Refresh"), 105, false);
            _btnRefreshHistory.Click += (_, __) => LoadHistory();
            _btnReverse = FormKit.OutlineActionButton(ModernUi.T("RevalReversal.Button"), 130, true);
            // Without reverse permission the button stays disabled and its tooltip explains why;
            // SetBusy keeps respecting this flag when re-enabling.
            _btnReverse.IsEnabled = _canReverse;
            _btnReverse.ToolTip = _canReverse ? ModernUi.T("RevalReversal.ButtonTip") : ModernUi.T("Field.ReadOnlyNoPermission");
            _btnReverse.Click += async (_, __) => await OnReverseAsync();
            actions.Children.Add(_btnReverse);
            actions.Children.Add(_btnRefreshHistory);
            header.Children.Add(actions);
            var title = FormKit.SectionTitle(ModernUi.T("Currency.Revaluation.HistoryTitle"));
            title.Margin = new Thickness(4, 0, 4, 0);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            stack.Children.Add(header);

            // Height is capped so the history card never squeezes the star-sized preview grid
            // above it.
            _historyGrid = FormKit.MakeGrid();
            _historyGrid.MaxHeight = 190;
            _historyGrid.MinHeight = 60;
            FormKit.AddColumn(_historyGrid, ModernUi.T("Currency.Revaluation.Run.RunCode"), "RunCode", 150);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Common.AsOfDate"), "AsOfDate", 100, MelroliaFormats.DateColumnFormat, isNumeric: true);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Common.Status"), "Status", 80);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Currency.Revaluation.Run.RateType"), "RateType", 110);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Common.Branch"), "BranchCode", 110);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Currency.Revaluation.Run.LinesCount"), "LinesCount", 65, isNumeric: true);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Currency.Revaluation.Run.Gain"), "TotalGainAmount", 120, MelroliaFormats.MoneyColumnFormat, isNumeric: true);
            FormKit.AddColumn(_historyGrid, ModernUi.T("Currency.Revaluation.Run.Loss"), "TotalLossAmount", 130, MelroliaFormats.MoneyColumnFormat, isNumeric: true);
            FormKit.AddRoleColumn(_historyGrid, ModernUi.T("Form.Description.Label"), "Notes", MelroliaColumnRole.Description, 160);
            // Row style meant to mute and tint runs whose status equals PostingStatus.Reversed, so
            // reversed runs stand apart from posted ones.
            var runStyle = new Style(typeof(DataGridRow));
            var reversalTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding(ModernUi.T("Common.Status")),
                Value = PostingStatus.Reversed.ToString(),
            };
            reversalTrigger.Setters.Add(new Setter(Control.ForegroundProperty, FormKit.MutedBrush()));
            reversalTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(254, 242, 242))));
            runStyle.Triggers.Add(reversalTrigger);
            _historyGrid.RowStyle = runStyle;
            var card = FormKit.Card(new Thickness(6), 14, _historyGrid);
            Grid.SetRow(card, 1);
            stack.Children.Add(card);

            var wrap = FormKit.Card(new Thickness(8, 8, 8, 8), 14, stack);
            wrap.Margin = new Thickness(8, 0, 8, 8);
            return wrap;
        }

        private UIElement BuildFilters()
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 9, 10, 9),
            };
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            // Left-to-right flow keeps the date text readable inside the right-to-left surface;
            // SelectedDate is set here before the change handler is attached, so construction does
            // not trigger a fiscal-year lookup.
            _dtAsOf = new MelroliaDatePicker { Width = 140, Height = 38, BorderBrush = FormKit.LineBrush(), FlowDirection = FlowDirection.LeftToRight, SelectedDate = DateTime.Today, ToolTip = ModernUi.T("Currency.Revaluation.AsOfTip") };
            // Every date change re-resolves the fiscal year immediately, so _fiscalYearId follows
            // the picker even before a preview is run.
            _dtAsOf.SelectedDateChanged += (_, __) => ResolveFiscalYear();
            _txtNotes = new TextBox { Width = 300, Height = 38, Padding = new Thickness(8, 7, 8, 7), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), TextAlignment = TextAlignment.Left, Text = ModernUi.T("Currency.Revaluation.DefaultNote") };
            row.Children.Add(WithLabel(ModernUi.T("Common.AsOfDate"), _dtAsOf));
            row.Children.Add(WithLabel(ModernUi.T("Common.Notes"), _txtNotes));

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 4, 6) };
            _btnPreview = FormKit.ActionButton(ModernUi.T("Currency.Revaluation.Preview"), Brushes.White, FormKit.TextBrush(), 135);
            _btnPreview.Click += async (_, __) => await BuildPreviewAsync();
            _btnAll = FormKit.ActionButton(ModernUi.T("Currency.Revaluation.SelectAll"), Brushes.White, FormKit.TextBrush(), 100);
            _btnAll.Click += (_, __) => SetAllApply(true);
            _btnNone = FormKit.ActionButton(ModernUi.T("Currency.Revaluation.SelectNone"), Brushes.White, FormKit.TextBrush(), 100);
            _btnNone.Click += (_, __) => SetAllApply(false);
            _btnPost = FormKit.ActionButton(ModernUi.T("Currency.Revaluation.Post"), FormKit.SuccessBrush(), Brushes.White, 125);
            // Post starts disabled without permission; PostAsync also checks _canPost, so the
            // button state is not the only gate.
            _btnPost.IsEnabled = _canPost;
            _btnPost.Click += async (_, __) => await PostAsync();
            buttons.Children.Add(_btnPreview);
            buttons.Children.Add(_btnAll);
            buttons.Children.Add(_btnNone);
            buttons.Children.Add(_btnPost);
            row.Children.Add(buttons);

            border.Child = row;
            return border;
        }

        private Border BuildWarningBar()
        {
            var box = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(8, 10, 8, 0),
                Visibility = Visibility.Collapsed,
            };
            // The text block is the bar's only child; ShowMissingRateWarning replaces its text on
            // each preview.
            _warnText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            box.Child = _warnText;
            _warnText.Foreground = FormKit.DangerBrush();
            _warnText.FontSize = 12.4;
            _warnText.TextAlignment = TextAlignment.Left;
            return box;
        }

        private Border BuildAdvanceBar()
        {
            _advanceText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.PrimaryBrush(),
                FontSize = 12.4,
                TextAlignment = TextAlignment.Left,
            };
            return new Border
            {
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(8, 10, 8, 0),
                Visibility = Visibility.Collapsed,
                Child = _advanceText,
            };
        }

        private UIElement BuildStats()
        {
            // Five equal cells in one row: accounts, selected, gain, loss, and net with its
            // changing hint.
            var uniform = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 5, Margin = new Thickness(8, 10, 8, 0) };
            _statAccounts = new TextBlock { Text = ModernUi.T("Common.Stat.Empty") };
            uniform.Children.Add(FormKit.StatCard(ModernUi.T("Currency.Revaluation.Stat.Accounts"), _statAccounts, ModernUi.T("Currency.Revaluation.Stat.AccountsHint"), FormKit.SoftInfoBrush()));
            _statSelected = new TextBlock { Text = ModernUi.T("Common.Stat.Empty") };
            uniform.Children.Add(FormKit.StatCard(ModernUi.T("Currency.Revaluation.Stat.Selected"), _statSelected, ModernUi.T("Currency.Revaluation.Stat.SelectedHint"), FormKit.SoftInfoBrush()));
            _statGain = new TextBlock { Text = "—" };
            uniform.Children.Add(FormKit.StatCard(ModernUi.T("Currency.Revaluation.Stat.Gain"), _statGain, ModernUi.T("Currency.Revaluation.Stat.GainHint"), FormKit.SoftInfoBrush()));
            _statLoss = new TextBlock { Text = "—" };
            uniform.Children.Add(FormKit.StatCard(ModernUi.T("Currency.Revaluation.Stat.Loss"), _statLoss, ModernUi.T("Currency.Revaluation.Stat.LossHint"), FormKit.SoftInfoBrush()));
            _statNet = new TextBlock { Text = "—" };
            // Kept as a field so RecalculateStats can switch the net hint between gain and loss
            // wording.
            _hintNet = new TextBlock { Text = ModernUi.T("Currency.Revaluation.Stat.NetHint") };
            uniform.Children.Add(FormKit.StatCardWithHint(ModernUi.T("Dashboard.Account.NetBook"), _statNet, ModernUi.T("Currency.Revaluation.Stat.NetHintLong"), FormKit.SoftInfoBrush(), _hintNet));
            return uniform;
        }

        private UIElement BuildResultGrid()
        {
            _grid = FormKit.MakeGrid();
            // The grid is made editable so the Apply checkbox can be toggled; other columns come
            // from FormKit.AddColumn.
            _grid.IsReadOnly = false;
            // Two-way binding with PropertyChanged trigger writes each checkbox click straight
            // into the Apply column of the preview DataRow, which RecalculateStats and PostAsync
            // read back.
            var applyCol = new DataGridCheckBoxColumn
            {
                Header = ModernUi.T("Currency.Revaluation.Column.Apply"),
                Binding = new System.Windows.Data.Binding(RevalColumns.Apply) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(65),
                HeaderStyle = FormKit.HeaderTextStyle(),
                SortMemberPath = RevalColumns.Apply,
            };
            // The same centring style is used for display and edit modes so the checkbox does not
            // jump when a cell enters editing.
            var center = new Style(typeof(CheckBox));
            center.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            center.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            applyCol.ElementStyle = center;
            applyCol.EditingElementStyle = center;
            _grid.Columns.Add(applyCol);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.Branch"), RevalColumns.BranchCode, 90);
            FormKit.AddRoleColumn(_grid, ModernUi.T("Currency.Revaluation.Column.AccountName"), RevalColumns.AccountName, MelroliaColumnRole.PrimaryText, 180);
            FormKit.AddColumn(_grid, ModernUi.T("Common.Column.Currency"), RevalColumns.CurrencyCode, 70);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.BalanceFx"), RevalColumns.BalanceFx, 120, MelroliaFormats.MoneyColumnFormat, isNumeric: true);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.CurrentBook"), RevalColumns.CurrentBookAmount, 140, MelroliaFormats.MoneyColumnFormat, isNumeric: true);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.NewRate"), RevalColumns.NewExchangeRate, 100, MelroliaFormats.NumericColumnFormat, isNumeric: true);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.NewBalanceBook"), RevalColumns.NewBalanceAmount, 100, MelroliaFormats.NumericColumnFormat, isNumeric: true);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.NewBookRecord"), RevalColumns.NewBookAmount, 140, MelroliaFormats.MoneyColumnFormat, isNumeric: true);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.Correction"), RevalColumns.CorrectionAmount, 130, MelroliaFormats.MoneyColumnFormat, isNumeric: true);
            FormKit.AddColumn(_grid, ModernUi.T("Currency.Revaluation.Column.GainLoss"), RevalColumns.GainLossKind, 110);
            // CellEditEnding fires before the edited value reaches the row, so the stats refresh
            // is queued at Background priority to run after the commit has landed.
            _grid.CellEditEnding += (_, __) => Dispatcher.BeginInvoke((Action)RecalculateStats, System.Windows.Threading.DispatcherPriority.Background);
            var card = FormKit.Card(new Thickness(6), 14, _grid);
            card.Margin = new Thickness(8, 10, 8, 8);
            return card;
        }

        // ------------------------------------------------------------------
        // Data flow
        // ------------------------------------------------------------------

        private void ResolveFiscalYear()
        {
            try
            {
                // Without a date the previous fiscal year id is kept unchanged.
                if (!_dtAsOf.SelectedDate.HasValue) return;
                // Only the date part is sent, so a time component on the picker value cannot move
                // the run into another day.
                _fiscalYearId = _service.ResolveFiscalYearId(_dtAsOf.SelectedDate.Value.Date);
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("RevalBranch.Silent.FiscalYear"), ModernUi.T("RevalBranch.Toast.FiscalYearFailed"));
            }
        }

        private async Task BuildPreviewAsync()
        {
            // A second click while busy is ignored rather than queued.
            if (_busy) return;
            try
            {
                if (!_dtAsOf.SelectedDate.HasValue)
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.ChooseAsOf"), false);
                    return;
                }
                DateTime asOf = _dtAsOf.SelectedDate.Value.Date;
                // Re-resolved here as well as on date change, so a preview always uses the fiscal
                // year of the date being previewed.
                ResolveFiscalYear();
                SetBusy(true);
                // Local copies of the date and fiscal year are captured so the background lambda
                // does not read UI fields or controls.
                int fy = _fiscalYearId;
                // The service call runs on a worker thread; the code after the await touches the
                // grid and so relies on resuming on the UI thread.
                _preview = await Task.Run(() => _service.BuildPreview(asOf, fy, null));
                // Adds the ratio column before binding so the view sees the final schema.
                FillBookRates(_preview);
                _grid.ItemsSource = _preview.DefaultView;
                // Both warnings read lists left on the service by the BuildPreview just run, so
                // they must follow it and not precede it.
                ShowMissingRateWarning();
                ShowAdvancesWarning();
                RecalculateStats();
                // An empty result still counts as success, gets its own positive toast, and leaves
                // an empty grid bound.
                if (_preview.Rows.Count == 0)
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.PreviewEmpty"), true);
                else
                    _toast.Show(string.Format(ModernUi.T("Currency.Revaluation.Toast.PreviewResult"), _preview.Rows.Count), true);
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, ModernUi.T("Currency.Revaluation.Load"), ex.Message);
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("Currency.Revaluation.Preview"), ModernUi.T("Currency.Revaluation.PreviewFailed"));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void ShowMissingRateWarning()
        {
            // A null or empty list hides the bar, so a clean preview clears any warning from an
            // earlier date.
            List<string> missing = _service.MissingRateCurrencies;
            if (missing == null || missing.Count == 0)
            {
                _warnBar.Visibility = Visibility.Collapsed;
                return;
            }
            _warnText.Text = ModernUi.T("Currency.Revaluation.MissingRatePrefix") + string.Join(ModernUi.T("Common.ListSeparator"), missing)
                + ModernUi.T("Common.ClosingBracket") + Environment.NewLine + ModernUi.T("Currency.Revaluation.MissingRateHint");
            _warnBar.Visibility = Visibility.Visible;
        }

        private void ShowAdvancesWarning()
        {
            List<string> advances = _service.ExcludedAdvanceAccounts;
            List<string> nonMonetary = _service.ExcludedNonMonetaryAccounts;
            // Advances and non-monetary exclusions are tested separately; the bar shows when
            // either list has entries.
            bool hasAdvances = advances != null && advances.Count > 0;
            bool hasNonMonetary = nonMonetary != null && nonMonetary.Count > 0;
            if (!hasAdvances && !hasNonMonetary)
            {
                _advanceBar.Visibility = Visibility.Collapsed;
                return;
            }
            // Text is built up piecewise so either section can appear alone or both joined by a
            // newline.
            string text = string.Empty;
            if (hasAdvances)
            {
                text = ModernUi.T("Currency.Revaluation.AdvancesPrefix") + advances.Count + ModernUi.T("Currency.Revaluation.AccountsListLead")
                    + string.Join(ModernUi.T("Common.ListSeparator"), advances) + ModernUi.T("Common.ClosingBracket")
                    + Environment.NewLine + ModernUi.T("Currency.Revaluation.AdvancesHint");
            }
            if (hasNonMonetary)
            {
                // At most ten non-monetary account names are listed to keep the bar short.
                string list = string.Join(ModernUi.T("Common.ListSeparator"), nonMonetary.Take(10));
                // The remainder is reported as a count: with 13 excluded accounts, 10 names are
                // shown followed by the count 3.
                if (nonMonetary.Count > 10)
                    list = list + ModernUi.T("Currency.Revaluation.MoreAccountsPrefix") + (nonMonetary.Count - 10) + ModernUi.T("Currency.Revaluation.MoreAccountsSuffix");
                // The newline is added only when the advances section already wrote text, so a
                // lone non-monetary section has no leading blank line.
                if (text.Length > 0)
                    text += Environment.NewLine;
                text = text + ModernUi.T("Currency.Revaluation.NonMonetaryPrefix") + nonMonetary.Count + ModernUi.T("Currency.Revaluation.AccountsListLead")
                    + list + ModernUi.T("Common.ClosingBracket");
            }
            _advanceText.Text = text;
            _advanceBar.Visibility = Visibility.Visible;
        }

        private async Task PostAsync()
        {
            if (_busy) return;
            try
            {
                if (!_canPost)
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.NoPostPermission"), false);
                    return;
                }
                // Posting requires a preview that produced rows; the selection to post comes from
                // that preview.
                if (_preview == null || _preview.Rows.Count == 0)
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.NoPreview"), false);
                    return;
                }
                // Commits any checkbox still in edit mode so its value is in the DataTable before
                // the selection is read.
                _grid.CommitEdit(DataGridEditingUnit.Row, true);

                // The selection is every non-deleted row whose Apply value SafeBool reads as true,
                // with unchecked as the fallback.
                var selected = _preview.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).Where(r => FormKit.SafeBool(r, RevalColumns.Apply, false)).ToList();
                if (selected.Count == 0)
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.NothingSelected"), false);
                    return;
                }
                // The net shown for confirmation is the signed sum of selected corrections: rows
                // of +120 and -45 confirm a net of 75.
                decimal net = selected.Sum(r => FormKit.SafeDec(r, RevalColumns.CorrectionAmount, 0m));
                DateTime asOfPost = _dtAsOf.SelectedDate.Value.Date;
                // Confirmation shows the date, selected line count and net; declining returns
                // before any busy state is set.
                if (!_confirm(ModernUi.T("Currency.Revaluation.ConfirmTitle"),
                        string.Concat(ModernUi.T("Currency.Revaluation.ConfirmPrefix"), MelroliaFormats.FormatDate(asOfPost),
                            ModernUi.T("Currency.Revaluation.ConfirmLines"), string.Format(ModernUi.T("Currency.Revaluation.ConfirmLinesFmt"), selected.Count),
                            ModernUi.T("Currency.Revaluation.ConfirmNet"), MelroliaFormats.FormatMoney(net, 2),
                            ModernUi.T("Currency.Revaluation.ConfirmSuffix"))))
                    return;
                // Approval runs only after confirmation, and its prompt carries the formatted
                // as-of date.
                if (_mandatoryApproval != null && !_mandatoryApproval(string.Concat(ModernUi.T("Currency.Revaluation.ApprovalPrefix"), MelroliaFormats.FormatDate(asOfPost))))
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.ApprovalRequired"), false);
                    return;
                }

                // SaaS W-4: נעילת פעולה — מונע POSTs מקבילים ע"י לחיצות קליקים כפולות
                SetBusy(true);
                // Values for the background work are captured before Task.Run so it reads no
                // controls.
                int fy = _fiscalYearId;
                string notes = (_txtNotes.Text ?? string.Empty).Trim();
                // Each selected row is keyed as account id, dash, branch code; ToDictionary throws
                // if two selected rows produce the same key, and that exception is handled by the
                // catch blocks below.
                Dictionary<string, bool> applyMap = selected
                    .ToDictionary(r => FormKit.SafeInt(r, RevalColumns.AccountId, 0) + "-" + FormKit.SafeInt(r, RevalColumns.BranchCode, 0), r => true);
                // The preview is rebuilt rather than reusing _preview, so posting works from
                // figures fetched at post time with the user's choices carried over.
                var result = await Task.Run(() =>
                {
                    // A fresh table is built for the same date and fiscal year; the result grid
                    // keeps showing the older one until the refresh below.
                    DataTable preview = _service.BuildPreview(asOfPost, fy, null);
                    foreach (DataRow row in preview.Rows)
                    {
                        // Rows in the fresh table are matched to the selection by the same account
                        // and branch key; rows absent from the selection end up with Apply false.
                        string key = Convert.ToInt32(row[RevalColumns.AccountId]) + "-" + Convert.ToInt32(row[RevalColumns.BranchCode]);
                        row[RevalColumns.Apply] = applyMap.ContainsKey(key);
                    }
                    // The service receives the fresh table with its Apply flags set, and its
                    // result supplies the row count, run code and head code shown next.
                    return _service.Post(asOfPost, fy, null, notes, preview, _userId);
                });
                MelroliaDialogs.Info(this, ModernUi.T("Currency.Revaluation.Posted"),
                    string.Concat(ModernUi.T("Currency.Revaluation.PostedSummaryPrefix"), Environment.NewLine,
                        string.Format(ModernUi.T("Currency.Revaluation.PostedSummaryLines"), result.RowsCount), Environment.NewLine,
                        ModernUi.T("Currency.Revaluation.PostedSummaryRun"), result.RunCode, ModernUi.T("Currency.Revaluation.PostedSummaryHead"), result.RegHeadCode));
                _toast.Show(ModernUi.T("Currency.Revaluation.Toast.PostedOk"), true);
                // History is reloaded so the new run appears and, when it is the first posted row
                // in the view, is selected for reversal.
                LoadHistory();
                // Busy must be cleared first because BuildPreviewAsync returns immediately while
                // _busy is true; the finally block clears it again, which is harmless.
                SetBusy(false);
                // The preview is rebuilt after posting so the grid reflects balances after the
                // run.
                await BuildPreviewAsync();
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, ModernUi.T("Currency.Revaluation.Post"), ex.Message);
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("Currency.Revaluation.Post"), ModernUi.T("Currency.Revaluation.PostFailed"));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task OnReverseAsync()
        {
            if (_busy) return;
            try
            {
                if (!_canReverse)
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.NoReversePermission"), false);
                    return;
                }
                // History is loaded on demand if InitializeSurface never ran or its load failed.
                if (_history == null) LoadHistory();
                // The row selected in the grid wins; otherwise the first row with Posted status in
                // the history view's order is used.
                var drv = _historyGrid.SelectedItem as DataRowView
                          ?? (_history == null ? null : _history.DefaultView.Cast<DataRowView>().FirstOrDefault(v => FormKit.SafeStr(v, "Status", string.Empty) == PostingStatus.Posted.ToString()));
                if (drv == null)
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.ChooseRun"), false);
                    return;
                }
                // Only Posted runs can be reversed; a Reversed run and any other status each get
                // their own message.
                string status = FormKit.SafeStr(drv, "Status", string.Empty);
                if (status != PostingStatus.Posted.ToString())
                {
                    _toast.Show(status == PostingStatus.Reversed.ToString() ? ModernUi.T("Currency.Revaluation.Toast.RunAlreadyReversed") : ModernUi.T("Currency.Revaluation.Toast.RunNotPosted"), false);
                    return;
                }
                // The run id, code, notes and net are read with fallbacks, so a missing column
                // yields 0 or an empty string instead of throwing.
                int runId       = FormKit.SafeInt(drv, "IdTxt", 0);
                string runCode  = FormKit.SafeStr(drv, "RunCode", string.Empty);
                string notes    = FormKit.SafeStr(drv, "Notes", string.Empty);
                decimal net     = FormKit.SafeDec(drv, "Net", 0m);
                // The date is read only if the history table has an AsOfDate column, so a schema
                // without it still reaches confirmation with an empty date.
                object rawDate  = drv.Row.Table.Columns.Contains("AsOfDate") ? drv["AsOfDate"] : null;
                // Null or DBNull dates become an empty string in the confirmation and approval
                // text.
                string asOfStr  = (rawDate == null || rawDate == DBNull.Value) ? string.Empty : MelroliaFormats.FormatDate(Convert.ToDateTime(rawDate));
                if (!_confirm(ModernUi.T("Currency.Revaluation.ReverseConfirmTitle"),
                        string.Concat(ModernUi.T("Currency.Revaluation.ReverseConfirmPrefix"), runCode, ModernUi.T("Currency.Revaluation.ReverseConfirmDated"), asOfStr,
                            ModernUi.T("Currency.Revaluation.ReverseConfirmNotes"), notes, ModernUi.T("Currency.Revaluation.ReverseConfirmNet"), MelroliaFormats.FormatMoney(net, 2),
                            ModernUi.T("Currency.Revaluation.ReverseConfirmSuffix"))))
                    return;
                // The system reason is the default when no prompt callback is supplied.
                string effectiveReason = ModernUi.T("Common.SystemReason");
                if (_reasonPrompt != null)
                {
                    effectiveReason = _reasonPrompt(ModernUi.T("Currency.Revaluation.ReasonTitle"), ModernUi.T("Common.SystemReason"));
                    // A null result from the prompt is treated as cancellation and stops the
                    // reversal before approval.
                    if (effectiveReason == null)
                    {
                        _toast.Show(ModernUi.T("Pos.Common.ReasonRequired"), false);
                        return;
                    }
                    // Whitespace-only input is replaced by the system reason, so the service never
                    // receives an empty reason.
                    if (string.IsNullOrWhiteSpace(effectiveReason))
                        effectiveReason = ModernUi.T("Common.SystemReason");
                }
                // Approval comes last among the checks, after the reason, so a declined approval
                // discards the reason entered.
                if (_mandatoryApproval != null && !_mandatoryApproval(
                        string.Concat(ModernUi.T("Currency.Revaluation.AuditPrefix"), runCode, ModernUi.T("Currency.Revaluation.ReverseConfirmDated"), asOfStr)))
                {
                    _toast.Show(ModernUi.T("Currency.Revaluation.Toast.ReverseApprovalRequired"), false);
                    return;
                }

                // SaaS W-4 + RBAC hardening: נעילת פעולה — מונע היפוך כפול בלחיצות קליקים
                SetBusy(true);
                // The trimmed reason is captured before Task.Run so the background call receives a
                // fixed string.
                string effectiveReasonForService = effectiveReason.Trim();
                CurrencyRevaluationService.ReverseResult result = await Task.Run(() =>
                    _service.ReverseRun(runId, effectiveReasonForService, _userId));

                // The service's own message is shown in the dialog, and the toast below adds the
                // run code and reversal code.
                MelroliaDialogs.Info(this, ModernUi.T("Currency.Revaluation.Posted"), result.Message);
                _toast.Show(string.Concat(ModernUi.T("Currency.Revaluation.ReverseToastPrefix"), result.RunCode, ModernUi.T("Currency.Revaluation.ReverseToastMid"), result.ReversalRegCode, ModernUi.T("Currency.Revaluation.ReverseToastSuffix")), true);
                LoadHistory();
                // Busy is cleared before the preview rebuild for the same reason as in PostAsync:
                // BuildPreviewAsync would otherwise return at once.
                SetBusy(false);
                // The preview is refreshed only if one was already shown, so a reversal made
                // before any preview does not start one.
                if (_preview != null)
                    await BuildPreviewAsync();
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, ModernUi.T("Currency.Revaluation.Reverse"), ex.Message);
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("Currency.Revaluation.Reverse"), ModernUi.T("Currency.Revaluation.ReverseFailed"));
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>“Select all”: checks rows whose correction is material (<c>&gt;= 0.01</c>); rows with nothing to correct stay unchecked.</summary>
        private void SetAllApply(bool apply)
        {
            // Nothing happens before the first preview.
            if (_preview == null) return;
            try
            {
                // An open checkbox edit is committed first, so the bulk assignment below is not
                // overwritten when that edit finishes.
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                foreach (DataRow row in _preview.Rows)
                {
                    // Deleted rows are skipped because reading their values would throw.
                    if (row.RowState == DataRowState.Deleted) continue;
                    decimal correction = FormKit.SafeDec(row, RevalColumns.CorrectionAmount, 0m);
                    // Select none clears every row; select all checks only rows whose absolute
                    // correction is at least 0.01, so a row with a 0.004 correction stays
                    // unchecked.
                    row[RevalColumns.Apply] = apply && Math.Abs(correction) >= 0.01m;
                }
                // The view is refreshed because values were written to the rows directly and not
                // through the grid.
                _grid.Items.Refresh();
                RecalculateStats();
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("Common.Stat.StatUpdate"), ModernUi.T("Currency.Revaluation.StatsFailed"));
            }
        }

        private void RecalculateStats()
        {
            try
            {
                // With no preview, every card shows its empty placeholder instead of zero totals.
                if (_preview == null)
                {
                    _statAccounts.Text = _statSelected.Text = ModernUi.T("Common.Stat.Empty");
                    _statGain.Text = _statLoss.Text = _statNet.Text = "—";
                    return;
                }
                // Deleted rows are excluded from both the account count and the selection.
                var all = _preview.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).ToList();
                var chosen = all.Where(r => FormKit.SafeBool(r, RevalColumns.Apply, false)).ToList();
                // Gain adds only positive corrections of checked rows and loss only negative ones,
                // so the two sums never cancel each other.
                decimal gain = chosen.Select(r => FormKit.SafeDec(r, RevalColumns.CorrectionAmount, 0m)).Where(a => a > 0m).Sum();
                decimal loss = chosen.Select(r => FormKit.SafeDec(r, RevalColumns.CorrectionAmount, 0m)).Where(a => a < 0m).Sum();
                // Example: checked corrections of 120, -45 and 30 give gain 150, loss -45 and net
                // 105.
                decimal net = gain + loss;
                _statAccounts.Text = all.Count.ToString();
                _statSelected.Text = chosen.Count.ToString();
                _statGain.Text = gain.ToString(MelroliaFormats.MoneyColumnFormat);
                _statGain.Foreground = FormKit.SuccessBrush();
                // Loss is stored negative but displayed as its absolute value; colour alone marks
                // it as a loss.
                _statLoss.Text = Math.Abs(loss).ToString(MelroliaFormats.MoneyColumnFormat);
                _statLoss.Foreground = FormKit.DangerBrush();
                _statNet.Text = net.ToString(MelroliaFormats.MoneyColumnFormat);
                // Zero net counts as a gain for both colour and hint text.
                _statNet.Foreground = net >= 0m ? FormKit.SuccessBrush() : FormKit.DangerBrush();
                _hintNet.Text = net >= 0m ? ModernUi.T("Currency.Revaluation.Stat.NetHintGain") : ModernUi.T("Currency.Revaluation.Stat.NetHintLoss");
            }
            catch (Exception ex)
            {
                // On failure every card shows a dash, so partial figures from the failed run are
                // not left on screen.
                _statAccounts.Text = _statSelected.Text = ModernUi.T("Common.Stat.Dash");
                _statGain.Text = _statLoss.Text = _statNet.Text = ModernUi.T("Common.Stat.Dash");
                ShowError(ex, ModernUi.T("Common.Stat.StatUpdate"), ModernUi.T("Currency.Revaluation.StatsFailed"));
            }
        }

        private void LoadHistory()
        {
            try
            {
                // The whole history is replaced on each call and rebound, so any earlier selection
                // is lost.
                _history = _service.GetRunHistory(null);
                _historyGrid.ItemsSource = _history.DefaultView;
                // The first Posted row in the view's order is preselected, which OnReverseAsync
                // then uses as its default; with no posted runs nothing is selected.
                var last = _history.DefaultView.Cast<DataRowView>().FirstOrDefault(v => FormKit.SafeStr(v, "Status", string.Empty) == PostingStatus.Posted.ToString());
                _historyGrid.SelectedItem = last;
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, ModernUi.T("Currency.Revaluation.HistoryTitle"), ex.Message);
            }
            catch (Exception ex)
            {
                ShowError(ex, ModernUi.T("Common.Log.GridLoad"), ModernUi.T("Currency.Revaluation.HistoryFailed"));
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private void SetBusy(bool busy)
        {
            // The flag and button states change together, and each async action restores them in
            // its finally block.
            _busy = busy;
            // A null cursor returns the control to its inherited cursor.
            Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
            _btnPreview.IsEnabled = !busy;
            _btnAll.IsEnabled = !busy;
            _btnNone.IsEnabled = !busy;
            // Re-enabling never overrides permissions: post and reverse stay off when their
            // permission flag is false.
            _btnPost.IsEnabled = !busy && _canPost;
            if (_btnReverse != null) _btnReverse.IsEnabled = !busy && _canReverse;
            if (_btnRefreshHistory != null) _btnRefreshHistory.IsEnabled = !busy;
        }

        private static StackPanel WithLabel(string labelText, FrameworkElement control)
        {
            // Places a small muted label above the given control, sharing the margin used by the
            // filter row.
            var stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(4, 0, 4, 6) };
            stack.Children.Add(new TextBlock { Text = labelText, Foreground = FormKit.MutedBrush(), FontSize = 11.4, Margin = new Thickness(4, 0, 4, 3), TextAlignment = TextAlignment.Left });
            stack.Children.Add(control);
            return stack;
        }

        /// <summary>Shows an error toast (via the logger) — user cancellation is silent.</summary>
        private void ShowError(Exception ex, string area, string friendly)
        {
            // Cancellation by the user produces no toast and no log entry.
            if (MelroliaErrorHandling.IsUserCancellation(ex)) return;
            // Validation errors show their own message as a toast and are not logged.
            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                _toast.Show(ex.Message, false);
                return;
            }
            // Other errors are logged under the currency category, and the returned marker is
            // appended to the toast when it is not blank.
            string marker = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Currency, area, null,
                nameof(CurrencyRevaluationWpfSurface), friendly, null, null, null, MelroliaErrorSeverity.Error);
            string message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, friendly, MelroliaErrorCategory.Currency);
            // The marker follows a pipe separator so the message can be matched to its log entry.
            _toast.Show(string.IsNullOrWhiteSpace(marker) ? message : message + " | " + marker, false);
        }

        /// <summary>Adds the book-rate column and fills it per row (empty when the divisor is practically zero).</summary>
        private static void FillBookRates(DataTable table)
        {
            // Modifies the passed table in place and adds the column only once, so calling it
            // again for the same table is harmless.
            if (table == null) return;
            // The column is decimal so DBNull can mark rows with no usable ratio.
            if (!table.Columns.Contains(BookRateColumn)) table.Columns.Add(BookRateColumn, typeof(decimal));
            foreach (DataRow row in table.Rows)
            {
                // Deleted rows are skipped because their values cannot be read.
                if (row.RowState == DataRowState.Deleted) continue;
                decimal currentBook = FormKit.SafeDec(row, RevalColumns.CurrentBookAmount, 0m);
                decimal correction = FormKit.SafeDec(row, RevalColumns.CorrectionAmount, 0m);
                // The value is correction divided by current book amount, rounded to seven places
                // away from zero: a correction of 25 on a book amount of 1000 gives 0.025, and a
                // book amount below 0.000001 in absolute value gives DBNull so no division by zero
                // occurs.
                row[BookRateColumn] = Math.Abs(currentBook) < 0.000001m ? (object)DBNull.Value : Math.Round(correction / currentBook, 7, MidpointRounding.AwayFromZero);
            }
        }
    }
}
