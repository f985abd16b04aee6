using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Payroll;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Payroll
{
    // The payroll run dialogs the payroll screen opens and the first commit lacks, in their
    // plainest forms on PayrollService.

    /// <summary>New payroll run: title, year and month; the active employees are calculated with
    /// the default parameters and saved as a draft by <see cref="PayrollService.SavePayrollRun"/>.</summary>
    internal sealed class PayrollRunEditorDialog : Window
    {
        private readonly TextBox _title, _year, _month;
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        public PayrollRunEditorDialog(int payrollId)
        {
            Title = MyStr.s("مسير رواتب جديد", "New payroll run");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            FlowDirection = FlowDirection.RightToLeft;
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(_toast.Root);
            panel.Children.Add(FormKit.Field(MyStr.s("العنوان", "Title"), out _title));
            panel.Children.Add(FormKit.NumberField(MyStr.s("السنة", "Year"), out _year));
            panel.Children.Add(FormKit.NumberField(MyStr.s("الشهر", "Month"), out _month));
            // Year and month start at today's values, so an untouched dialog saves a run for the
            // current month.
            _year.Text = DateTime.Today.Year.ToString();
            _month.Text = DateTime.Today.Month.ToString();
            Button save = FormKit.PrimaryButton(MyStr.s("حفظ المسودة", "Save draft"), 130);
            save.Click += (s, e) => Save(payrollId);
            panel.Children.Add(FormKit.ButtonRow(save));
            Content = panel;
        }

        public bool IsSaved { get; private set; }

        private void Save(int payrollId)
        {
            try
            {
                var service = new PayrollService();
                // The int cast drops any fraction of the parsed decimal, so a parsed 3.9 for the
                // month becomes 3.
                PayrollService.OperationResult result = service.SavePayrollRun(payrollId, _title.Text.Trim(),
                    (int)FormKit.ParseUserDecimal(_year.Text), (int)FormKit.ParseUserDecimal(_month.Text), null,
                    service.GetActiveEmployeesForPayroll(), new Ias19PayrollEngine.PayrollParameters(), string.Empty,
                    global::App.AppSettings2.Default.CurrentUserID);
                // A failed result keeps the window open with the service message. Only success
                // sets IsSaved and closes, and an exception is also shown in the toast.
                if (!result.Success) { _toast.Show(result.Message, false); return; }
                IsSaved = true;
                Close();
            }
            catch (Exception ex)
            {
                _toast.Show(ex.Message, false);
            }
        }
    }

    /// <summary>A payroll run's lines from <see cref="PayrollService.GetPayrollLines"/>.</summary>
    internal sealed class PayrollRunDetailsDialog : Window
    {
        public PayrollRunDetailsDialog(int payrollId)
        {
            Title = MyStr.s("تفاصيل مسير الرواتب", "Payroll run details");
            Width = 900;
            Height = 560;
            FlowDirection = FlowDirection.RightToLeft;
            var grid = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true };
            Content = grid;
            // Lines are fetched when the window loads, for the id given to the constructor. The
            // columns come from the properties of the returned items.
            Loaded += (s, e) => grid.ItemsSource = new PayrollService().GetPayrollLines(payrollId);
        }

        public bool DataChanged { get; private set; }
    }
}
