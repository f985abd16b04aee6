/*
 * Shows a modal list of suspended point-of-sale sales and returns the one the user chooses to
 * resume, or null. Pick creates the window, runs Build and then LoadData, which needs the controls
 * Build creates, and shows it owned by a Windows Forms window. Grid rows are display projections
 * of the sales list; resuming maps the selected row back to its sale by Id, while deleting removes
 * it through the service and reloads the whole list.
 */
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.WpfNative;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ItemEditor;

namespace RalveDor.AppForms.Invoice
{
    public sealed class PosSuspendedSalesWindow
    {
        private readonly string _scopeKey;
        private readonly int _userId;
        private readonly string _terminalName;
        private readonly bool _isSupervisor;
        private readonly ThemePalette _p;
        private Window _w;
        private DataGrid _grid;
        private TextBlock _empty;
        private TextBlock _count;
        private Button _resume, _delete;
        /// <summary>
        /// Replaced on every LoadData; the row projection and Resume both read it, so the grid rows
        /// follow this list's order.
        /// </summary>
        private List<PosSuspendedSale> _sales = new List<PosSuspendedSale>();
        /// <summary>
        /// Set only by Resume just before the dialog closes with true; Pick returns it in that case
        /// and null otherwise.
        /// </summary>
        private PosSuspendedSale _selected;

        private PosSuspendedSalesWindow(string scopeKey, int userId, string terminalName, bool isSupervisor, bool isDarkMode)
        {
            _scopeKey = scopeKey;
            _userId = userId;
            _terminalName = terminalName;
            _isSupervisor = isSupervisor;
            _p = ThemePalette.ForMode(isDarkMode);
        }

        public static PosSuspendedSale Pick(System.Windows.Forms.IWin32Window owner, string scopeKey, int userId, string terminalName, bool isSupervisor, bool isDarkMode)
        {
            PosSuspendedSalesWindow w = new PosSuspendedSalesWindow(scopeKey, userId, terminalName, isSupervisor, isDarkMode);
            w.Build(); w.LoadData();
            // DialogResult is a nullable bool, so closing the window any way other than through
            // Resume also yields null.
            return DialogFactory.ShowOwnedDialog(w._w, owner) == true ? w._selected : null;
        }

        private void Build()
        {
            _w = DialogFactory.CreateDialogWindow(Localization2.UiStrings.HFQ(), 840, 560, _p, out var title, out var content, out var footer);
            title.Text = Localization2.UiStrings.HFq();

            _grid = DialogFactory.CreateThemedDataGrid(_p);
            _grid.Columns.Add(DialogFactory.CreateTextColumn(Localization2.UiStrings.BCh(), Localization2.UiStrings.HFR(), 50, false));
            _grid.Columns.Add(DialogFactory.CreateTextColumn(Localization2.UiStrings.HFr(), Localization2.UiStrings.HFS(), 150, false));
            _grid.Columns.Add(DialogFactory.CreateTextColumn(Localization2.UiStrings.yS(), Localization2.UiStrings.aXl(), 1, true));
            _grid.Columns.Add(DialogFactory.CreateTextColumn(Localization2.UiStrings.aKG(), Localization2.UiStrings.aJI(), 80, false));
            _grid.Columns.Add(DialogFactory.CreateTextColumn(Localization2.UiStrings.bfi(), Localization2.UiStrings.TotalField(), 120, false));
            _grid.Columns.Add(DialogFactory.CreateTextColumn(Localization2.UiStrings.Ha(), Localization2.UiStrings.HA(), 1, true));
            // Selection changes enable or disable Resume and Delete together; a double-click
            // resumes only when a row is selected.
            _grid.SelectionChanged += (_, __) => UpdateActions();
            _grid.MouseDoubleClick += (_, __) => { if (_grid.SelectedItem != null) Resume(); };
            // Return and Delete are marked handled so the grid does not also apply its own
            // behaviour for those keys.
            _grid.PreviewKeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; Resume(); } else if (e.Key == Key.Delete) { e.Handled = true; DeleteSelected(); } };
            content.Children.Add(_grid);

            _empty = new TextBlock { Text = Localization2.UiStrings.HFs(), Foreground = _p.Muted, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            content.Children.Add(_empty);

            _count = new TextBlock { Foreground = _p.Muted, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_count, Dock.Right);
            footer.Children.Add(_count);

            _resume = UiFactory.CreatePrimaryButton(Localization2.UiStrings.HFT(), _p, 200);
            _resume.Click += (_, __) => Resume();
            _delete = UiFactory.CreateDangerButton(Localization2.UiStrings.HFt(), _p, 130);
            _delete.Click += (_, __) => DeleteSelected();
            Button c = UiFactory.CreateSecondaryButton(Localization2.UiStrings.GFD(), _p, 120);
            // Setting DialogResult to false closes the dialog, so Pick returns null.
            c.Click += (_, __) => { _w.DialogResult = false; };
            foreach (Button b in new[] { _resume, _delete, c }) { DockPanel.SetDock(b, Dock.Left); footer.Children.Add(b); }
        }

        private void LoadData()
        {
            // A null result from the service is treated as no sales.
            _sales = PosSuspendedSalesService.ListSuspendedSales(_scopeKey, _userId, _terminalName, _isSupervisor) ?? new List<PosSuspendedSale>();
            int i = 0;
            // The counter i is captured by the lambda and ToList runs it at once, so Index numbers
            // the rows 1, 2, 3 in list order. A blank customer shows placeholder text, and a sale
            // with null Lines shows 0 items.
            _grid.ItemsSource = _sales.Select(s => new SuspendedSaleRow
            {
                Id = s.Id,
                Index = ++i,
                Time = s.CreatedAt.ToString(Localization2.UiStrings.EBw()),
                Customer = string.IsNullOrWhiteSpace(s.CustomerName) ? Localization2.UiStrings.EbQ() : s.CustomerName,
                Items = s.Lines?.Count ?? 0,
                Total = s.CartTotal.ToString(Localization2.UiStrings.ET()),
                Notes = s.Notes ?? string.Empty
            }).ToList();
            bool has = _sales.Count > 0;
            _grid.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            _empty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            _count.Text = Localization2.UiStrings.HFU() + _sales.Count;
            // Selecting the first row lets Return resume straight away; UpdateActions still runs
            // for the empty case, where no selection change fires.
            if (has) _grid.SelectedIndex = 0;
            UpdateActions();
        }

        private void UpdateActions() { bool sel = _grid.SelectedItem is SuspendedSaleRow; _resume.IsEnabled = sel; _delete.IsEnabled = sel; }

        private void Resume()
        {
            if (!(_grid.SelectedItem is SuspendedSaleRow r)) return;
            // The row carries only display strings, so the sale is looked up again by Id; if no
            // match is found, the dialog stays open.
            _selected = _sales.Find(s => s.Id == r.Id);
            if (_selected == null) return;
            _w.DialogResult = true;
        }

        private void DeleteSelected()
        {
            if (!(_grid.SelectedItem is SuspendedSaleRow r)) return;
            if (!DaqiqDialogs.Confirm(_w, Localization2.UiStrings.HFu(), Localization2.UiStrings.HFV() + r.Customer + Localization2.UiStrings.HFv() + r.Total + Localization2.UiStrings.HFW(), Localization2.UiStrings.HY(), Localization2.UiStrings.aI(), false, true)) return;
            // After confirmation the sale is removed through the service, and reloading renumbers
            // the rows and reselects the first one.
            PosSuspendedSalesService.DeleteSuspendedSale(r.Id);
            LoadData();
        }

        /// <summary>
        /// Each row holds preformatted strings for time and total, built with formats from the
        /// string table.
        /// </summary>
        private sealed class SuspendedSaleRow
        {
            public string Id { get; set; }
            public int Index { get; set; }
            public string Time { get; set; }
            public string Customer { get; set; }
            public int Items { get; set; }
            public string Total { get; set; }
            public string Notes { get; set; }
        }
    }
}
