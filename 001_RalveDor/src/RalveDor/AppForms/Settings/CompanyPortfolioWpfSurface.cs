/*
 * Lists the company databases open to the current user and raises the host's actions for switching
 * to one or adding one. The constructor loads nothing, so the host must call InitializeSurface for
 * the first load. After that, the refresh button reloads the list. A reload builds the admin
 * connection from the active profile, loads the portfolio for the trimmed current user name, binds
 * it to the grid and shows the current database name below the buttons.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// The portfolio surface of FrmCompanyPortfolio: the company databases that
    /// <see cref="CompanyPortfolioService.LoadPortfolioAsync"/> returns, a switch to the selected
    /// one and the add/open dialog, which the form runs.
    /// </summary>
    public class CompanyPortfolioWpfSurface : UserControl
    {
        private readonly DataGrid _grid;
        private readonly TextBlock _status;

        /// <summary>
        /// Arguments are the selected item's DbName, then its CompanyName.
        /// </summary>
        public event Action<string, string> SwitchToCompanyRequested;
        public event Action AddOrOpenCompanyDialogRequested;

        public CompanyPortfolioWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("محفظة الشركات"));
            var btnSwitch = FormKit.PrimaryButton("فتح الشركة المحددة");
            var btnAdd = FormKit.PrimaryButton("إضافة أو فتح قاعدة");
            var btnRefresh = FormKit.PrimaryButton("تحديث");
            btnSwitch.Click += (s, e) => RequestSwitch();
            btnAdd.Click += (s, e) => AddOrOpenCompanyDialogRequested?.Invoke();
            btnRefresh.Click += (s, e) => ReloadPortfolio();
            top.Children.Add(FormKit.ButtonRow(btnSwitch, btnAdd, btnRefresh));
            _status = FormKit.HelperText(string.Empty);
            top.Children.Add(_status);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, SelectionMode = DataGridSelectionMode.Single };
            // A double-click takes the same path as the switch button, so both need a selected
            // row.
            _grid.MouseDoubleClick += (s, e) => RequestSwitch();
            root.Children.Add(_grid);
            Content = root;
        }

        public void InitializeSurface() => ReloadPortfolio();

        /// <summary>
        /// Errors are caught inside and shown as status text, since an async void method would
        /// otherwise let them escape to no caller. The out value from building the connection is
        /// discarded.
        /// </summary>
        public async void ReloadPortfolio()
        {
            try
            {
                string adminConn = CompanyPortfolioService.BuildAdminConnectionFromActiveProfile(out _);
                // A null user name becomes empty before trimming, so the loader always receives a
                // string.
                string user = (global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim();
                var items = await CompanyPortfolioService.LoadPortfolioAsync(adminConn, user, CancellationToken.None);
                _grid.ItemsSource = items;
                // The status line shows the current database name only after a successful load; a
                // failure replaces it with the error message.
                _status.Text = CompanyPortfolioService.GetCurrentDatabaseName();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private void RequestSwitch()
        {
            // Nothing is raised when no row is selected, or when the selected item is not a
            // CompanyPortfolioItem.
            if (_grid.SelectedItem is CompanyPortfolioItem item)
                SwitchToCompanyRequested?.Invoke(item.DbName, item.CompanyName);
        }
    }
}
