/*
 * A WPF control that runs the replenishment planner and shows its suggestions in a filterable
 * grid, with four counters and a status line. It also passes selected suggestions to the host as a
 * purchase order. Permission flags, user ID and the two host callbacks are fixed at construction:
 * buttons are enabled from them and each action checks them again. Loading and refreshing show the
 * last stored run, while running computes a new one, shows it and then tries the WhatsApp alert.
 * _data and _view hold the table on screen and are shared by filtering and conversion. Every event
 * handler goes through SafeCall, which logs exceptions and writes them to the status line instead
 * of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using App.Transfers.Views;
using RalveDor.AppClasses.Replenishment;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Replenishment
{
    public sealed class ReplenishmentPlannerWpfSurface : UserControl
    {
        private readonly bool _canRun;
        private readonly bool _canApprove;
        private readonly int _userId;
        private readonly Func<string, string, bool> _confirm;
        private readonly Action<DataTable> _createPurchaseOrder;
        /// <summary>
        /// One service instance per control serves all four operations: last run lookup,
        /// suggestions, new runs and decision recording.
        /// </summary>
        private readonly ReplenishmentRunService _service = new ReplenishmentRunService();

        private DataGrid _grid;
        private DataTable _data;
        private DataView _view;
        /// <summary>
        /// ID of the run on screen. Zero or less means no stored run was found.
        /// </summary>
        private long _runId;

        private TextBlock _statScanned, _statSuggestions, _statUrgent, _statIncoming;
        private TextBlock _statRunInfo;
        private TextBox _search;
        private CheckBox _urgentOnly;
        private Button _btnRun, _btnConvert;

        public ReplenishmentPlannerWpfSurface(bool canRun, bool canApprove, int userId,
            Func<string, string, bool> confirm = null, Action<DataTable> createPurchaseOrder = null)
        {
            _canRun = canRun;
            _canApprove = canApprove;
            _userId = userId;
            _confirm = confirm;
            _createPurchaseOrder = createPurchaseOrder;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            Content = BuildUi();
            // The stored run loads from Loaded, not from the constructor, so the grid and status
            // fields already exist. WPF can raise Loaded more than once, and each time reloads the
            // data.
            Loaded += (s, e) => SafeCall(LoadLastRun, Localization2.UiStrings.GOY(), Localization2.UiStrings.GOy());
        }

        private UIElement BuildUi()
        {
            // Four rows: action bar, counter cards and run-info bar are sized to content, and the
            // grid card takes the remaining height.
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var actions = BuildActions();
            Grid.SetRow(actions, 0);
            root.Children.Add(actions);

            var stats = BuildStatCards();
            Grid.SetRow(stats, 1);
            root.Children.Add(stats);

            // This must be created before any action can run, because LoadLastRun, RunNow,
            // ConvertSelected and SafeCall all write to it.
            _statRunInfo = new TextBlock { Text = Localization2.UiStrings.GnV() };
            Border runInfo = FormKit.InfoBar(_statRunInfo);
            runInfo.Margin = new Thickness(6, 10, 6, 10);
            Grid.SetRow(runInfo, 2);
            root.Children.Add(runInfo);

            var card = FormKit.Card(new Thickness(0), 14, BuildGrid());
            card.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetRow(card, 3);
            root.Children.Add(card);
            return root;
        }

        private UIElement BuildActions()
        {
            var host = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 12) };

            _btnRun = FormKit.ActionButton(Localization2.UiStrings.Gnv(), FormKit.PrimaryBrush(), Brushes.White, 140);
            _btnRun.IsEnabled = _canRun;
            _btnRun.Click += (s, e) => SafeCall(RunNow, Localization2.UiStrings.GOZ(), Localization2.UiStrings.GOl());
            host.Children.Add(_btnRun);

            var btnRefresh = FormKit.OutlineActionButton(Localization2.UiStrings.HX(), 100);
            btnRefresh.Margin = new Thickness(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => SafeCall(LoadLastRun, Localization2.UiStrings.GOz(), Localization2.UiStrings.GoA());
            host.Children.Add(btnRefresh);

            _btnConvert = FormKit.ActionButton(Localization2.UiStrings.GnW(), FormKit.SuccessBrush(), Brushes.White, 190);
            _btnConvert.Margin = new Thickness(8, 0, 0, 0);
            // Conversion needs approve rights and a host callback. ConvertSelected checks the same
            // pair again.
            _btnConvert.IsEnabled = _canApprove && _createPurchaseOrder != null;
            _btnConvert.Click += (s, e) => SafeCall(ConvertSelected, Localization2.UiStrings.Goa(), Localization2.UiStrings.GoB());
            host.Children.Add(_btnConvert);

            _search = new TextBox { Width = 220, Height = 34, Margin = new Thickness(14, 0, 4, 0), Padding = new Thickness(8, 6, 8, 6), VerticalAlignment = VerticalAlignment.Center };
            // The filter is rebuilt on every keystroke.
            _search.TextChanged += (s, e) => SafeCall(ApplyFilter, Localization2.UiStrings.Gob(), Localization2.UiStrings.aGl());
            host.Children.Add(Labeled(Localization2.UiStrings.Gnw(), _search));

            _urgentOnly = FormKit.Check(Localization2.UiStrings.GnX());
            _urgentOnly.Margin = new Thickness(14, 0, 4, 0);
            _urgentOnly.VerticalAlignment = VerticalAlignment.Center;
            _urgentOnly.Checked += (s, e) => SafeCall(ApplyFilter, Localization2.UiStrings.GoC(), Localization2.UiStrings.Goc());
            // Both checking and unchecking rebuild the whole filter from the current search text
            // and box state.
            _urgentOnly.Unchecked += (s, e) => SafeCall(ApplyFilter, Localization2.UiStrings.GoD(), Localization2.UiStrings.God());
            host.Children.Add(_urgentOnly);

            return host;
        }

        private static FrameworkElement Labeled(string label, FrameworkElement element)
        {
            return new StackPanel { Margin = new Thickness(4, 0, 4, 0), Children =
            {
                new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(2, 0, 2, 3) },
                element
            }};
        }

        private UIElement BuildStatCards()
        {
            // Four fixed equal columns, one card per counter field. ShowSuggestions fills the
            // counters in.
            var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 4) };
            _statScanned = StatValue();
            _statSuggestions = StatValue();
            _statUrgent = StatValue();
            _statIncoming = StatValue();
            grid.Children.Add(FormKit.StatCard(Localization2.UiStrings.Gnx(), _statScanned, Localization2.UiStrings.BCh(), FormKit.SoftInfoBrush()));
            grid.Children.Add(FormKit.StatCard(Localization2.UiStrings.GnY(), _statSuggestions, Localization2.UiStrings.EUr(), FormKit.SoftInfoBrush()));
            grid.Children.Add(FormKit.StatCard(Localization2.UiStrings.Gny(), _statUrgent, Localization2.UiStrings.aor(), FormKit.SoftInfoBrush()));
            grid.Children.Add(FormKit.StatCard(Localization2.UiStrings.GnZ(), _statIncoming, Localization2.UiStrings.Ezi(), FormKit.SoftInfoBrush()));
            return grid;
        }

        private static TextBlock StatValue()
        {
            return new TextBlock { Text = Localization2.UiStrings.RP(), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() };
        }

        private UIElement BuildGrid()
        {
            _grid = FormKit.MakeGrid();
            // Extended selection lets several suggestions be picked at once for conversion.
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            FormKit.AddRoleColumn(_grid, Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.aDq(), MelroliaColumnRole.PrimaryText, 200);
            FormKit.AddColumn(_grid, Localization2.UiStrings.MZ(), Localization2.UiStrings.XI(), 110);
            FormKit.AddColumn(_grid, Localization2.UiStrings.Gnz(), Localization2.UiStrings.Dm(), 90, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOA(), Localization2.UiStrings.GOa(), 95, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOB(), Localization2.UiStrings.GOb(), 100, Localization2.UiStrings.gv());
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOC(), Localization2.UiStrings.GOc(), 80, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.CmE(), Localization2.UiStrings.GOD(), 90, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOd(), Localization2.UiStrings.GOE(), 80, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOe(), Localization2.UiStrings.GOF(), 100, Localization2.UiStrings.gv());
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOf(), Localization2.UiStrings.GOG(), 100, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOg(), Localization2.UiStrings.GOH(), 75);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOh(), Localization2.UiStrings.GOI(), 80);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOi(), Localization2.UiStrings.GOJ(), 100, Localization2.UiStrings.hm(), true);
            FormKit.AddColumn(_grid, Localization2.UiStrings.GOj(), Localization2.UiStrings.ZB(), 140);
            FormKit.AddRoleColumn(_grid, Localization2.UiStrings.GOK(), Localization2.UiStrings.EHu(), MelroliaColumnRole.Description, 160);

            // Colors each row by the severity column: 2 gives a pale red background with danger
            // text, 1 gives pale yellow, and anything else gives white. A missing value reads as 0
            // through SafeInt. Each branch sets both brushes, so a row container reused for
            // another item does not keep the old colors.
            _grid.LoadingRow += (s, e) =>
            {
                if (e == null || e.Row == null) return;
                var drv = e.Row.Item as DataRowView;
                if (drv == null) return;
                int sev = FormKit.SafeInt(drv, Localization2.UiStrings.GOk(), 0);
                if (sev == 2) { e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)); e.Row.Foreground = FormKit.DangerBrush(); }
                else if (sev == 1) { e.Row.Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)); e.Row.Foreground = FormKit.TextBrush(); }
                else { e.Row.Background = Brushes.White; e.Row.Foreground = FormKit.TextBrush(); }
            };
            return _grid;
        }

        /// <summary>
        /// The F5 entry point. Unlike RunNow, it does nothing when running is not allowed, instead
        /// of writing to the status line.
        /// </summary>
        public void ShortcutRun() { if (_canRun) SafeCall(RunNow, Localization2.UiStrings.GOL(), Localization2.UiStrings.GOl()); }

        /// <summary>
        /// With no stored run, only the status line is reset, and the grid and counters keep what
        /// they showed. Otherwise suggestions are shown with no run result, so the scanned counter
        /// keeps its previous text.
        /// </summary>
        private void LoadLastRun()
        {
            _runId = _service.GetLastRunId();
            if (_runId <= 0)
            {
                _statRunInfo.Text = Localization2.UiStrings.GnV();
                return;
            }
            ShowSuggestions(_service.GetSuggestions(_runId), null);
        }

        private void RunNow()
        {
            if (!_canRun) { _statRunInfo.Text = Localization2.UiStrings.GOM(); return; }
            // The busy cursor is cleared in finally, so an exception from Run or ShowSuggestions
            // still restores it before SafeCall reports the error.
            WaitCursorHelper.SetBusyCursor(true);
            try
            {
                ReplenishmentRunService.RunResult result = _service.Run(_userId);
                _runId = result.RunID;
                ShowSuggestions(result.Suggestions, result);
                // Alerts are sent after the grid is shown and append to the status line
                // ShowSuggestions just wrote. This method catches its own exceptions, so an alert
                // failure never replaces the run summary with SafeCall's error text.
                SendConfiguredAlerts();
            }
            finally
            {
                WaitCursorHelper.SetBusyCursor(false);
            }
        }

        /// <summary>
        /// Sends the WhatsApp alert when it is enabled and there is something to report.
        /// Never disturbs the plan on failure.
        /// </summary>
        private void SendConfiguredAlerts()
        {
            try
            {
                if (!RalveDor.AppClasses.Replenishment.ReplenishmentAlertService.WhatsAppEnabled()) return;

                var svc = new RalveDor.AppClasses.Replenishment.ReplenishmentAlertService();
                RalveDor.AppClasses.Replenishment.ReplenishmentAlertService.AlertSummary summary = svc.Build();
                // Nothing is sent when Build returns null or reports nothing to include.
                if (summary == null || !summary.HasAnything) return;

                svc.SendWhatsApp(summary);

                // The send outcome is added after a separator, keeping the run summary in front.
                if (!string.IsNullOrWhiteSpace(summary.WhatsAppOutcome))
                    _statRunInfo.Text = _statRunInfo.Text + Localization2.UiStrings.DJs() + summary.WhatsAppOutcome;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.GOm(), Localization2.UiStrings.aGi(), null, Localization2.UiStrings.GON(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                // An alert failure only adds a short note, leaving the grid and counters from the
                // run untouched.
                if (_statRunInfo != null) _statRunInfo.Text = _statRunInfo.Text + Localization2.UiStrings.GOn();
            }
        }

        /// <summary>
        /// Replaces the shown table and view, then counts over all rows, whatever filter is set.
        /// For example, three rows with severities 2, 1 and 2 and GOA values 5, DBNull and 0 give 3
        /// suggestions, 2 urgent and 1 incoming. The scanned counter and the full run summary need
        /// a run result. Without one, the status line shows only _runId.
        /// </summary>
        private void ShowSuggestions(DataTable data, ReplenishmentRunService.RunResult result)
        {
            _data = data;
            _view = _data.DefaultView;
            _grid.ItemsSource = _view;
            int urgent = 0, incoming = 0;
            foreach (DataRow r in _data.Rows)
            {
                int sev = FormKit.SafeInt(r, Localization2.UiStrings.GOk(), 0);
                if (sev == 2) urgent++;
                if (r[Localization2.UiStrings.GOA()] != DBNull.Value && Convert.ToDecimal(r[Localization2.UiStrings.GOA()]) > 0m)
                    incoming++;
            }
            _statSuggestions.Text = _data.Rows.Count.ToString();
            _statUrgent.Text = urgent.ToString();
            _statIncoming.Text = incoming.ToString();
            _statScanned.Text = result != null ? result.ItemsScanned.ToString() : _statScanned.Text;
            _statRunInfo.Text = result != null
                ? Localization2.UiStrings.GOP() + result.RunID + Localization2.UiStrings.GOp() + result.ItemsScanned + Localization2.UiStrings.GOQ() + result.DurationMs + Localization2.UiStrings.GOq() + result.SuggestionsCount + Localization2.UiStrings.GOR()
                : Localization2.UiStrings.GOO() + _runId + Localization2.UiStrings.GOo();
            // The new view starts unfiltered, so the current search and urgent settings are
            // applied again.
            ApplyFilter();
        }

        /// <summary>
        /// Does nothing before any data has been shown.
        /// </summary>
        private void ApplyFilter()
        {
            if (_view == null) return;
            var parts = new List<string>();
            // The text is trimmed and escaped by FormKit.EscapeLike before it is placed twice
            // between the localized filter fragments.
            string text = (_search != null ? _search.Text : string.Empty) ?? string.Empty;
            text = FormKit.EscapeLike(text.Trim());
            if (text.Length > 0) parts.Add(Localization2.UiStrings.GOr() + text + Localization2.UiStrings.ffs() + text + Localization2.UiStrings.eiB());
            // With the box checked, a second clause is added for severity 2. Parts are joined with
            // a localized separator. With no search text and the box unchecked, an empty filter is
            // passed, which shows every row.
            if (_urgentOnly != null && _urgentOnly.IsChecked == true) parts.Add(Localization2.UiStrings.GOS() + 2);
            FormKit.SafeRowFilter(_view.Table, string.Join(Localization2.UiStrings.axl(), parts.ToArray()));
        }

        /// <summary>
        /// Checks run in order: rights and callback, then a non-empty selection, then rows with a
        /// positive quantity. Each failure only writes to the status line.
        /// </summary>
        private void ConvertSelected()
        {
            if (!_canApprove || _createPurchaseOrder == null)
            {
                _statRunInfo.Text = Localization2.UiStrings.GOs();
                return;
            }
            if (_grid.SelectedItems == null || _grid.SelectedItems.Count == 0)
            {
                _statRunInfo.Text = Localization2.UiStrings.GOT();
                return;
            }

            // Clone copies the schema without rows, so picked rows keep every column, including
            // the ID used for decisions and the quantity used by the host's prefill.
            DataTable picked = _data.Clone();
            foreach (object item in _grid.SelectedItems)
            {
                DataRowView drv = item as DataRowView;
                if (drv == null) continue;
                // Rows with a zero or negative quantity are skipped. Convert.ToDecimal throws on a
                // DBNull quantity, which ends the whole conversion through SafeCall.
                if (Convert.ToDecimal(drv[Localization2.UiStrings.GOi()]) <= 0m) continue;
                picked.ImportRow(drv.Row);
            }
            if (picked.Rows.Count == 0)
            {
                _statRunInfo.Text = Localization2.UiStrings.GOt();
                return;
            }

            // With no confirm callback, conversion goes ahead without asking.
            if (_confirm != null)
            {
                bool ok = _confirm(Localization2.UiStrings.GOU(), Localization2.UiStrings.GOu() + picked.Rows.Count + Localization2.UiStrings.GOV());
                if (!ok) return;
            }

            // The host callback runs before any decision is recorded, so an exception it lets
            // escape leaves every row undecided. Then each picked row's cGA ID gets decision 1 for
            // the current user.
            _createPurchaseOrder(picked);
            foreach (DataRow r in picked.Rows)
                _service.SetDecision(Convert.ToInt64(r[Localization2.UiStrings.cGA()]), 1, _userId);

            _statRunInfo.Text = Localization2.UiStrings.GOv() + picked.Rows.Count + Localization2.UiStrings.GOW();
        }

        /// <summary>
        /// Runs an action and catches every exception. It logs the exception under the given area,
        /// wrapping the plain message in localized text, and shows similar text on the status line
        /// when it exists. Nothing is rethrown to the WPF event handler that called it.
        /// </summary>
        private void SafeCall(Action action, string area, string plainMessage)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, area, Localization2.UiStrings.aGi(), null, Localization2.UiStrings.GOw() + plainMessage + Localization2.UiStrings.GOX(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                if (_statRunInfo != null)
                    _statRunInfo.Text = Localization2.UiStrings.GOw() + plainMessage + Localization2.UiStrings.GOx();
            }
        }
    }
}
