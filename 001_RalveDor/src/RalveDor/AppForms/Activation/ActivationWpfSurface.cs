/*
 * Builds a right-to-left licence screen in code: a read-only machine id, a multi-line box for
 * pasted licence text, four status lines, a button row and a toast line, all inside a scroll
 * viewer. The buttons do no work themselves; each click only raises its matching event for the
 * hosting form to handle. The form pushes data in through MachineId, SetStatus, ShowToast and
 * SetOpenFolderVisible, and it reads the pasted text back through LicenseJson.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Activation
{
    /// <summary>
    /// The licence screen's WPF surface: the machine id, the pasted licence text and the licence
    /// status FrmActivation reads from LicenseManager2. It only shows and collects; every action
    /// is the form's.
    /// </summary>
    public class ActivationWpfSurface : UserControl
    {
        private readonly TextBox _txtMachineId;
        private readonly TextBox _txtLicense;
        private readonly TextBlock _status, _expires, _mode, _branch, _toast;
        private readonly Button _btnOpenFolder;

        public event Action CopyMachineIdRequested;
        public event Action ImportRequested;
        public event Action SaveJsonRequested;
        public event Action OpenFolderRequested;
        public event Action CloseRequested;

        public ActivationWpfSurface()
        {
            // Right-to-left flow mirrors the whole layout to suit the Persian labels below.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(FormKit.SectionTitle("فعال‌سازی"));
            panel.Children.Add(FormKit.Field("کد دستگاه", out _txtMachineId));
            // The box is read-only, so the id can be selected and copied but not edited; the form
            // fills it through MachineId.
            _txtMachineId.IsReadOnly = true;
            panel.Children.Add(FormKit.MultiField("مجوز", out _txtLicense, 120));
            // The four status lines start empty and stay empty until SetStatus fills them.
            _status = FormKit.HelperText(string.Empty);
            _expires = FormKit.HelperText(string.Empty);
            _mode = FormKit.HelperText(string.Empty);
            _branch = FormKit.HelperText(string.Empty);
            panel.Children.Add(_status);
            panel.Children.Add(_expires);
            panel.Children.Add(_mode);
            panel.Children.Add(_branch);
            var btnCopy = FormKit.PrimaryButton("کپی کد دستگاه");
            var btnImport = FormKit.PrimaryButton("فعال‌سازی");
            var btnSave = FormKit.PrimaryButton("ذخیره");
            _btnOpenFolder = FormKit.PrimaryButton("پوشه");
            var btnClose = FormKit.PrimaryButton("بستن");
            // The null-conditional invoke makes a click with no subscriber do nothing rather than
            // throw.
            btnCopy.Click += (s, e) => CopyMachineIdRequested?.Invoke();
            btnImport.Click += (s, e) => ImportRequested?.Invoke();
            btnSave.Click += (s, e) => SaveJsonRequested?.Invoke();
            _btnOpenFolder.Click += (s, e) => OpenFolderRequested?.Invoke();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            panel.Children.Add(FormKit.ButtonRow(btnCopy, btnImport, btnSave, _btnOpenFolder, btnClose));
            // The toast is added after the button row, so messages from ShowToast appear beneath
            // the buttons.
            _toast = FormKit.HelperText(string.Empty);
            panel.Children.Add(_toast);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        public string MachineId
        {
            get => _txtMachineId.Text;
            // A null value becomes an empty string before it reaches the text box.
            set => _txtMachineId.Text = value ?? string.Empty;
        }

        /// <summary>
        /// Returns the pasted text as typed; nothing here parses or checks it.
        /// </summary>
        public string LicenseJson => _txtLicense.Text;

        /// <summary>
        /// Collapsed, not Hidden, so the button gives up its space in the row when it is not shown.
        /// </summary>
        public void SetOpenFolderVisible(bool visible) => _btnOpenFolder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Only the status line changes colour: valid picks the success brush and invalid picks the
        /// danger brush, while the expiry, mode and branch lines keep their foreground.
        /// </summary>
        public void SetStatus(string status, string expires, string mode, bool valid, string branch)
        {
            _status.Text = status;
            _status.Foreground = valid ? FormKit.SuccessBrush() : FormKit.DangerBrush();
            _expires.Text = expires;
            _mode.Text = mode;
            _branch.Text = branch;
        }

        /// <summary>
        /// Each call replaces the previous message and colour, and success picks the success brush
        /// or else the danger brush.
        /// </summary>
        public void ShowToast(string message, bool success)
        {
            _toast.Text = message;
            _toast.Foreground = success ? FormKit.SuccessBrush() : FormKit.DangerBrush();
        }
    }
}
