/*
 * Runs a database structure inspection and shows its result as a read-only grid of health rows,
 * with a text line holding the schema version state. The inspection runs when the control is
 * loaded and again on each press of the check button. Any exception puts its message in the
 * version line and leaves the grid showing the previous rows. Closing is only signalled through
 * CloseRequested, and the host must act on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// The WPF surface of FrmDbMigrations: the structure inspection of
    /// <see cref="DatabaseMaintenanceService.RunStructureInspection"/> (health rows and schema version).
    /// </summary>
    public class DatabaseHealthView : UserControl
    {
        /// <summary>
        /// Each view creates and keeps its own service instance for all of its inspections.
        /// </summary>
        private readonly DatabaseMaintenanceService _service = new DatabaseMaintenanceService();
        private readonly DataGrid _grid;
        private readonly TextBlock _version;

        public event Action CloseRequested;

        public DatabaseHealthView()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("بنية قاعدة البيانات"));
            var btnRefresh = FormKit.PrimaryButton("فحص");
            var btnClose = FormKit.PrimaryButton("إغلاق");
            btnRefresh.Click += (s, e) => Refresh();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            top.Children.Add(FormKit.ButtonRow(btnRefresh, btnClose));
            _version = FormKit.HelperText(string.Empty);
            top.Children.Add(_version);
            // The top panel is docked before the grid is added, so the grid, as the last child,
            // fills the rest of the panel.
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
            root.Children.Add(_grid);
            Content = root;
            // WPF can raise Loaded again when the control re-enters the visual tree, and each time
            // it does the inspection runs again.
            Loaded += (s, e) => Refresh();
        }

        public new void Refresh()
        {
            try
            {
                var result = _service.RunStructureInspection();
                _grid.ItemsSource = result.HealthRows;
                // Convert.ToString turns a null version state into an empty string rather than
                // throwing.
                _version.Text = Convert.ToString(result.VersionState);
            }
            catch (Exception ex)
            {
                // Only the text changes here, so the grid keeps whatever the last successful
                // inspection put into it.
                _version.Text = ex.Message;
            }
        }
    }
}
