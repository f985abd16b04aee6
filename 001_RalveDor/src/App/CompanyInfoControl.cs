/*
 * Shows the company's details in a right-to-left WPF form of five text fields and saves them
 * through one CompanyInfo record. When the control is loaded, it fetches the current record into
 * the fields with the dirty tracker suspended, then resets the tracker so the loaded values count
 * as unchanged. TrySave trims the fields, writes them back, and shows a status line. On success it
 * also clears the tracker and raises the saved notice on FrmComInFo. Closing is left to the host
 * through CloseRequested, and read-only mode blocks saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.WpfNative;

namespace App
{
    /// <summary>
    /// The WPF surface FrmComInFo hosts: the company's name, address, activity, phones and e-mail,
    /// read from and saved through <see cref="CompanyInfo"/>.
    /// </summary>
    public class CompanyInfoControl : UserControl
    {
        private readonly System.Windows.Forms.Form _owner;
        private readonly bool _readOnly;
        /// <summary>
        /// One instance serves both load and save, so TrySave writes onto the same record that
        /// LoadCompany fetched.
        /// </summary>
        private readonly CompanyInfo _company = new CompanyInfo();
        private readonly TextBox _txtName, _txtAddress, _txtActivity, _txtPhone, _txtEmail;
        private readonly TextBlock _status;

        /// <summary>
        /// The control never closes itself; the close button only raises this, and the host must
        /// handle it.
        /// </summary>
        public event Action CloseRequested;

        public MelroliaDirtyTracker Tracker { get; }

        public CompanyInfoControl(System.Windows.Forms.Form owner, bool readOnly)
        {
            _owner = owner;
            _readOnly = readOnly;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(FormKit.SectionTitle("بيانات المنشأة"));
            panel.Children.Add(FormKit.Field("اسم المنشأة", out _txtName));
            panel.Children.Add(FormKit.Field("العنوان", out _txtAddress));
            panel.Children.Add(FormKit.Field("النشاط", out _txtActivity));
            panel.Children.Add(FormKit.Field("الهواتف", out _txtPhone));
            panel.Children.Add(FormKit.Field("البريد الإلكتروني", out _txtEmail));
            var btnSave = FormKit.PrimaryButton("حفظ");
            var btnClose = FormKit.PrimaryButton("إغلاق");
            // Disabling the button is not enough on its own, because TrySave is public; it checks
            // _readOnly again.
            btnSave.IsEnabled = !readOnly;
            btnSave.Click += (s, e) => TrySave();
            btnClose.Click += (s, e) => CloseRequested?.Invoke();
            panel.Children.Add(FormKit.ButtonRow(btnSave, btnClose));
            _status = FormKit.HelperText(string.Empty);
            panel.Children.Add(_status);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            Tracker = new MelroliaDirtyTracker("بيانات المنشأة").Attach(panel);
            // WPF can raise Loaded again when the control is re-added to the visual tree, and each
            // time the fields are re-read, replacing unsaved edits.
            Loaded += (s, e) => LoadCompany();
        }

        private void LoadCompany()
        {
            // Filling the fields in code must not count as user edits, so tracking is suspended
            // here and the tracker is reset afterwards.
            using (Tracker.Suspend())
            {
                _company.Data_Get_Current();
                _txtName.Text = _company.CompanyName ?? string.Empty;
                _txtAddress.Text = _company.Address ?? string.Empty;
                _txtActivity.Text = _company.Activity ?? string.Empty;
                _txtPhone.Text = _company.Phone ?? string.Empty;
                _txtEmail.Text = _company.Email ?? string.Empty;
            }
            Tracker.Reset();
        }

        /// <summary>Writes the fields back through CompanyInfo.Save and tells the program the company changed.</summary>
        public bool TrySave()
        {
            if (_readOnly) return false;
            // Fields are saved trimmed, so an untouched empty box is stored as an empty string,
            // not null.
            _company.CompanyName = _txtName.Text.Trim();
            _company.Address = _txtAddress.Text.Trim();
            _company.Activity = _txtActivity.Text.Trim();
            _company.Phone = _txtPhone.Text.Trim();
            _company.Email = _txtEmail.Text.Trim();
            bool saved = _company.Save();
            _status.Text = saved ? "تم الحفظ." : "تعذّر الحفظ.";
            // The tracker is reset only on success; after a failed save the fields stay marked as
            // changed and the status shows the failure text.
            if (saved)
            {
                Tracker.Reset();
                FrmComInFo.RaiseCompanyInfoSaved();
            }
            return saved;
        }
    }
}
