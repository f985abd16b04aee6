/*
 * Hosts the backup and restore screen as a right-to-left WPF control built in code around one
 * DatabaseMaintenanceService. It lists the service's backup files in a read-only, single-selection
 * grid that is filled when the control loads. It offers backup now, restore of the selected row
 * and refresh. Each action goes through Run, so an exception only ends up as text on the status
 * line. Closing and opening the maintenance center are left to the host through two events.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// The WPF surface of FrmDatabaseBackupRestoreCenter: the list of backup files from
    /// <see cref="DatabaseMaintenanceService.LoadBackupFiles"/>, a backup now, a restore of the
    /// selected file and a refresh.
    /// </summary>
    public class BackupRestoreCenterWpfSurface : UserControl
    {
        /// <summary>
        /// One service instance serves every action of this control.
        /// </summary>
        private readonly DatabaseMaintenanceService _service = new DatabaseMaintenanceService();
        private readonly DataGrid _grid;
        private readonly TextBlock _status;

        /// <summary>
        /// Raised by the close button; the host closes whatever window holds the surface.
        /// </summary>
        public event Action CloseRequested;
        /// <summary>
        /// Raised by the maintenance-center button so the host can open that screen.
        /// </summary>
        public event Action HealthCenterRequested;

        public BackupRestoreCenterWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("النسخ الاحتياطي والاستعادة"));
            var btnBackup = FormKit.PrimaryButton("نسخة احتياطية الآن");
            var btnRestore = FormKit.PrimaryButton("استعادة المحدد");
            var btnRefresh = FormKit.PrimaryButton("تحديث");
            var btnHealth = FormKit.PrimaryButton("مركز الصيانة");
            var btnClose = FormKit.PrimaryButton("إغلاق");
            btnBackup.Click += (s, e) => TriggerBackupNow();
            btnRestore.Click += (s, e) => TriggerRestoreSelected();
            btnRefresh.Click += (s, e) => TriggerRefresh();
            btnHealth.Click += (s, e) => HealthCenterRequested?.Invoke();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            top.Children.Add(FormKit.ButtonRow(btnBackup, btnRestore, btnRefresh, btnHealth, btnClose));
            _status = FormKit.HelperText(string.Empty);
            top.Children.Add(_status);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, SelectionMode = DataGridSelectionMode.Single };
            root.Children.Add(_grid);
            Content = root;
            // The list is filled on each Loaded event, not in the constructor.
            Loaded += (s, e) => TriggerRefresh();
        }

        public void TriggerRefresh()
        {
            Run(() =>
            {
                DataTable files = _service.LoadBackupFiles();
                _grid.ItemsSource = files.DefaultView;
                // After a refresh, the status line shows the service's connection summary rather
                // than a file path.
                _status.Text = _service.GetConnectionSummary();
            });
        }

        public void TriggerBackupNow()
        {
            Run(() =>
            {
                // The new backup goes to the service's default path. The path is shown and the
                // list is reloaded so the new file appears.
                string path = _service.BuildDefaultBackupFilePath();
                _service.CreateBackup(path);
                _status.Text = path;
                _grid.ItemsSource = _service.LoadBackupFiles().DefaultView;
            });
        }

        public void TriggerRestoreSelected()
        {
            // Without a selected row nothing runs, and the status line asks for a selection first.
            if (!(_grid.SelectedItem is DataRowView row))
            {
                _status.Text = "اختر ملف نسخة احتياطية أولاً.";
                return;
            }
            // The path is read by position from the second column of the row the service produced.
            string path = Convert.ToString(row.Row[1]);
            // Restore replaces the current database contents, so it runs only after the user
            // answers Yes to the warning.
            if (MessageBox.Show("استعادة النسخة ستستبدل بيانات قاعدة البيانات الحالية. متابعة؟", "استعادة",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            Run(() =>
            {
                _service.RestoreBackup(path);
                _status.Text = path;
            });
        }

        /// <summary>
        /// Runs one action and turns any exception into its message on the status line. A failed
        /// backup, restore or load therefore raises nothing to the host.
        /// </summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }
    }
}
