/*
 * Runs the invoice accounting test suite and lists one row per test. Selecting a row fills the
 * lower grid with that test's offending records, and double-clicking an offender asks the host to
 * open its document. The last results are kept in _rows, and the save button exports exactly
 * those. Maintenance, close and document opening are only raised as events for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// The WPF surface of FrmInvoiceAccountingTestSuite: runs
    /// <see cref="InvoiceAccountingTestSuiteService.RunAllTests"/>, lists the results and the
    /// offending records of the selected test, and saves the report.
    /// </summary>
    public class InvoiceAccountingTestPanel : UserControl
    {
        private readonly InvoiceAccountingTestSuiteService _service = new InvoiceAccountingTestSuiteService();
        private readonly DataGrid _grid;
        private readonly DataGrid _offenders;
        private readonly TextBlock _summary;
        /// <summary>
        /// Starts as an empty list rather than null, so saving before any run exports an empty
        /// report.
        /// </summary>
        private List<MelroliaInvoiceAccountingTestResult> _rows = new List<MelroliaInvoiceAccountingTestResult>();

        public event Action CloseRequested;
        public event Action MaintenanceRequested;
        public event Action<MelroliaOffendingRecord> OpenDocumentRequested;

        public InvoiceAccountingTestPanel()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("اختبار محاسبة الفواتير"));
            var btnRun = FormKit.PrimaryButton("تشغيل الاختبارات");
            var btnSave = FormKit.PrimaryButton("حفظ التقرير");
            var btnMaintenance = FormKit.PrimaryButton("مركز الصيانة");
            var btnClose = FormKit.PrimaryButton("إغلاق");
            btnRun.Click += (s, e) => RunTests();
            btnSave.Click += (s, e) => TriggerSaveReport();
            btnMaintenance.Click += (s, e) => MaintenanceRequested?.Invoke();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            top.Children.Add(FormKit.ButtonRow(btnRun, btnSave, btnMaintenance, btnClose));
            _summary = FormKit.HelperText(string.Empty);
            top.Children.Add(_summary);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            // The offender grid is docked to the bottom with a fixed height and added before the
            // results grid, which then fills the remaining space.
            _offenders = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Height = 180 };
            _offenders.MouseDoubleClick += (s, e) =>
            {
                // The type check ignores a double-click made when no offender row is selected.
                if (_offenders.SelectedItem is MelroliaOffendingRecord record)
                    OpenDocumentRequested?.Invoke(record);
            };
            DockPanel.SetDock(_offenders, Dock.Bottom);
            root.Children.Add(_offenders);

            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
            // When the selection clears, for example after a new run replaces ItemsSource, the
            // null-conditional sets the offender grid's source to null and empties it.
            _grid.SelectionChanged += (s, e) =>
                _offenders.ItemsSource = (_grid.SelectedItem as MelroliaInvoiceAccountingTestResult)?.Offenders;
            root.Children.Add(_grid);
            Content = root;
        }

        public void RunTests()
        {
            try
            {
                // If the run throws, _rows and the grid keep the previous results, so a later save
                // exports those.
                _rows = _service.RunAllTests();
                var summary = _service.BuildSummary(_rows);
                _grid.ItemsSource = _rows;
                // Five counts in a fixed order, Total / Success / Warning / Danger / Error; for
                // example, 12 tests with 9 passing, 2 warnings and 1 danger show as "12 / 9 / 2 /
                // 1 / 0".
                _summary.Text = string.Format("{0} / {1} / {2} / {3} / {4}", summary.Total, summary.Success, summary.Warning, summary.Danger, summary.Error);
            }
            catch (Exception ex)
            {
                _summary.Text = ex.Message;
            }
        }

        public void TriggerSaveReport()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv|*.*|*.*", FileName = "invoice-accounting-tests.csv" };
            // ShowDialog returns a nullable bool, and anything but true (cancel or no result)
            // leaves without exporting.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The summary is rebuilt from _rows, and the string ExportReport returns replaces
                // the summary line.
                _summary.Text = _service.ExportReport(dialog.FileName, _rows, _service.BuildSummary(_rows));
            }
            catch (Exception ex)
            {
                _summary.Text = ex.Message;
            }
        }
    }
}
