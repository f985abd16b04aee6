/*
 * Collects company identity, base currency, a first fiscal year and an optional new owner
 * password, then passes them to the first-run service in one model. The constructor only stores
 * its arguments and sets styling. BuildLayout must run before the wizard is shown, because it
 * creates every input control that ApplySetup reads. The wizard raises Completed, Dismissed or
 * CloseRequested. The hosting window turns these into a setup outcome and then closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// The first-run setup surface: company identity, base currency, first fiscal year and the
    /// owner's new password, applied through <see cref="MelroliaFirstRunService.Apply"/>.
    /// </summary>
    public class FirstRunWizard : UserControl
    {
        /// <summary>
        /// Of the status, only BlockingReason is read, and only when the layout is built.
        /// </summary>
        private readonly MelroliaFirstRunStatus _status;
        private readonly string _userName;
        private readonly bool _needsEmailRecovery;
        private readonly bool _blockWithoutCompany;
        private readonly bool _standaloneDialog;
        private TextBox _txtCompany, _txtAddress, _txtPhone, _txtEmail, _txtActivity;
        private TextBox _txtCurrency, _txtCurrencyCode, _txtCurrencySymbol, _txtFiscalYear;
        private DatePicker _dtStart, _dtEnd;
        private PasswordBox _txtPassword;
        private TextBlock _message;

        public event Action Completed;
        public event Action Dismissed;
        public event Action CloseRequested;

        public FirstRunWizard(MelroliaFirstRunStatus status, string userName, bool needsEmailRecovery, bool blockWithoutCompany, bool standaloneDialog)
        {
            _status = status;
            _userName = userName;
            _needsEmailRecovery = needsEmailRecovery;
            _blockWithoutCompany = blockWithoutCompany;
            _standaloneDialog = standaloneDialog;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// Creates all fields and buttons and replaces Content. Calling it a second time would
        /// rebuild the form and rebind every field to new, empty controls.
        /// </summary>
        public void BuildLayout()
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(FormKit.SectionTitle("الإعداد الأولي"));
            // A null status, or a blank reason, adds no notice line.
            if (_status != null && !string.IsNullOrWhiteSpace(_status.BlockingReason))
                panel.Children.Add(FormKit.HelperText(_status.BlockingReason));
            panel.Children.Add(FormKit.Field("اسم المنشأة", out _txtCompany));
            panel.Children.Add(FormKit.Field("العنوان", out _txtAddress));
            panel.Children.Add(FormKit.Field("الهاتف", out _txtPhone));
            panel.Children.Add(FormKit.Field("البريد الإلكتروني", out _txtEmail));
            panel.Children.Add(FormKit.Field("النشاط", out _txtActivity));
            panel.Children.Add(FormKit.FormRow(
                FormKit.Field("العملة الأساسية", out _txtCurrency),
                FormKit.Field("رمز العملة", out _txtCurrencyCode),
                FormKit.Field("علامة العملة", out _txtCurrencySymbol)));
            panel.Children.Add(FormKit.FormRow(
                FormKit.Field("السنة المالية", out _txtFiscalYear),
                FormKit.DateField("من", out _dtStart),
                FormKit.DateField("إلى", out _dtEnd)));
            // Defaults span the current calendar year: for a run in year Y, the range is 1 January
            // Y to 31 December Y, and the year name is Y as text.
            _dtStart.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            _dtEnd.SelectedDate = new DateTime(DateTime.Today.Year, 12, 31);
            _txtFiscalYear.Text = DateTime.Today.Year.ToString();
            // The user name is only shown in the label. Nothing in this form checks it.
            panel.Children.Add(FormKit.FieldBase("كلمة مرور جديدة للمالك (" + _userName + ")"));
            _txtPassword = new PasswordBox();
            panel.Children.Add(_txtPassword);

            var btnApply = FormKit.PrimaryButton("تطبيق");
            var btnLater = FormKit.PrimaryButton("لاحقاً");
            var btnClose = FormKit.PrimaryButton("إغلاق");
            btnApply.Click += (s, e) => ApplySetup();
            btnLater.Click += (s, e) => Dismissed?.Invoke();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            panel.Children.Add(FormKit.ButtonRow(btnApply, btnLater, btnClose));
            _message = FormKit.HelperText(string.Empty);
            panel.Children.Add(_message);
            // The form is wrapped in a scroller because its field stack can be taller than the
            // 640-pixel host window.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private void ApplySetup()
        {
            // Text fields are trimmed. The dates stay nullable, as DatePicker gives them. An empty
            // password box becomes null rather than an empty string.
            var model = new MelroliaFirstRunModel
            {
                CompanyName = _txtCompany.Text.Trim(),
                Address = _txtAddress.Text.Trim(),
                Phone = _txtPhone.Text.Trim(),
                Email = _txtEmail.Text.Trim(),
                Activity = _txtActivity.Text.Trim(),
                CurrencyName = _txtCurrency.Text.Trim(),
                CurrencyCode = _txtCurrencyCode.Text.Trim(),
                CurrencySymbol = _txtCurrencySymbol.Text.Trim(),
                FiscalYearName = _txtFiscalYear.Text.Trim(),
                FiscalYearStart = _dtStart.SelectedDate,
                FiscalYearEnd = _dtEnd.SelectedDate,
                NewOwnerPassword = string.IsNullOrEmpty(_txtPassword.Password) ? null : _txtPassword.Password
            };
            // Completed is raised only when Apply returns normally. On an exception the wizard
            // stays open and shows the message.
            try
            {
                MelroliaFirstRunService.Apply(model);
                Completed?.Invoke();
            }
            catch (Exception ex)
            {
                _message.Text = ex.Message;
            }
        }
    }

    /// <summary>The window FrmFirstRunWizard opens at start: the wizard surface and the outcome it ended with.</summary>
    public class FirstRunWizardWindow : Window
    {
        /// <summary>
        /// NotNeeded stays the outcome if the window closes through the close button or the title
        /// bar.
        /// </summary>
        public SetupGateOutcome Outcome { get; private set; } = SetupGateOutcome.NotNeeded;

        public FirstRunWizardWindow(MelroliaFirstRunStatus status, string userName, bool needsEmailRecovery, bool blockWithoutCompany, bool standaloneDialog)
        {
            Title = "الإعداد الأولي";
            Width = 760;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var wizard = new FirstRunWizard(status, userName, needsEmailRecovery, blockWithoutCompany, standaloneDialog);
            // The outcome is set before Close, so a caller reading Outcome after ShowDialog
            // returns sees the final value.
            wizard.Completed += () => { Outcome = SetupGateOutcome.Completed; Close(); };
            wizard.Dismissed += () => { Outcome = SetupGateOutcome.SecuredAndDeferred; Close(); };
            // A close request shuts the window without changing the outcome.
            wizard.CloseRequested += Close;
            // The layout must exist before the wizard becomes the window's content.
            wizard.BuildLayout();
            Content = wizard;
        }
    }
}
