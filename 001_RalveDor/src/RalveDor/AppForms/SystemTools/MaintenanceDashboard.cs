/*
 * Runs the database health check and shows its rows in a read-only grid, with a one-line count
 * summary above it. Nothing runs at construction, so the grid stays empty until the check button
 * is pressed or the host calls Refresh. The backup, migrations and close buttons only raise
 * events, and the host decides what to open. Any exception replaces the summary with its message.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// The WPF surface of FrmDatabaseMaintenanceCenter: the rows of
    /// <see cref="DatabaseMaintenanceService.RunHealthCheck"/> with their summary, and the ways to
    /// the backup center and the migrations view.
    /// </summary>
    public class MaintenanceDashboard : UserControl
    {
        /// <summary>
        /// Each dashboard keeps its own service instance for every check it runs.
        /// </summary>
        private readonly DatabaseMaintenanceService _service = new DatabaseMaintenanceService();
        private readonly DataGrid _grid;
        private readonly TextBlock _summary;

        public event Action CloseRequested;
        public event Action MigrationsRequested;
        public event Action BackupCenterRequested;

        public MaintenanceDashboard()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("صيانة قاعدة البيانات"));
            var btnRefresh = FormKit.PrimaryButton("فحص");
            var btnBackup = FormKit.PrimaryButton("النسخ الاحتياطي");
            var btnMigrations = FormKit.PrimaryButton("بنية قاعدة البيانات");
            var btnClose = FormKit.PrimaryButton("إغلاق");
            btnRefresh.Click += (s, e) => Refresh();
            btnBackup.Click += (s, e) => BackupCenterRequested?.Invoke();
            btnMigrations.Click += (s, e) => MigrationsRequested?.Invoke();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            top.Children.Add(FormKit.ButtonRow(btnRefresh, btnBackup, btnMigrations, btnClose));
            _summary = FormKit.HelperText(string.Empty);
            top.Children.Add(_summary);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            // Added last, so the DockPanel gives the grid all the space below the top panel.
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
            root.Children.Add(_grid);
            Content = root;
        }

        public new void Refresh()
        {
            try
            {
                // The summary is derived from the same rows that go into the grid, so the counts
                // always match what is listed.
                var rows = _service.RunHealthCheck();
                var summary = _service.BuildHealthSummary(rows);
                // Both grid and text are assigned only after the check and the summary succeed. A
                // failure in either leaves the previous rows in place.
                _grid.ItemsSource = rows;
                // The counts appear as Total / Success / Warning / Danger / Error, separated by
                // slashes.
                _summary.Text = string.Format("{0} / {1} / {2} / {3} / {4}", summary.Total, summary.Success, summary.Warning, summary.Danger, summary.Error);
            }
            catch (Exception ex)
            {
                _summary.Text = ex.Message;
            }
        }
    }
}
