/*
 * Previews and posts the closing of the opening balance into a chosen closing account. On load and
 * on every date change, BuildPreview asks OpeningBalanceOffsetClosingService for a preview and
 * stores it in _preview. That stored preview fills the target combo and the balance line. Save
 * uses the same stored preview as its gate, then checks the target, the reason and the optional
 * approval callback before posting through a new service instance. AdjustmentErrorHandler is the
 * shared failure path for Save here and in the prior-period dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
namespace App
{
    /// <summary>نافذة العملية المحددة: إقفال الافتتاحي إلى المكسب أو الخسارة.</summary>
    internal sealed class OpeningBalanceDialog : Window
    {
        /// <summary>
        /// Passed to Post as the posting user.
        /// </summary>
        private readonly int _userId;
        private readonly DatePicker _date;
        private readonly ComboBox _target;
        private readonly TextBox _reason;
        private readonly TextBlock _balance;
        /// <summary>
        /// Optional approval step that gets a description of the posting and returns false to
        /// cancel it. When null, the step is skipped.
        /// </summary>
        private readonly Func<string, bool> _mandatoryApproval;
        /// <summary>
        /// Preview from the last successful BuildPreview. It is null until the window has loaded.
        /// If the service throws, the previous value is kept, so Save may gate on an older preview.
        /// </summary>
        private OpeningBalanceOffsetClosingService.OffsetPreview _preview;
        /// <summary>
        /// Stays empty unless Post succeeds.
        /// </summary>
        public string ResultMessage { get; private set; } = string.Empty;
        public OpeningBalanceDialog(int userId, DateTime defaultDate, Func<string, bool> mandatoryApproval)
        {
            _userId = userId;
            _mandatoryApproval = mandatoryApproval;
            Title = "إقفال الرصيد الافتتاحي إلى حساب الأرباح والخسائر";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = Brushes.White;
            ShowInTaskbar = false;
            FontFamily = FormKit.UiFont();
            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = "هذه العملية لا تقبل التجاوز. تنشئ قيداً واحداً وتنقل كامل الرصيد المتضح من الجهة المقابلة المرتبطة بالطرف أو الحركة الافتتاحية.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 0, 0, 12)
            });
            root.Children.Add(FormKit.DateField("التاريخ", out _date));
            _date.SelectedDate = defaultDate.Date;
            // Rebuilding on every date change keeps the targets and balance in step with the date
            // that Save reads again.
            _date.SelectedDateChanged += (s, e) => BuildPreview();
            _balance = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };
            root.Children.Add(_balance);
            root.Children.Add(FormKit.ComboField("الحساب الختامي", out _target));
            _target.DisplayMemberPath = "AccountCaption";
            // Save accepts the selection only when this value is a boxed int greater than zero.
            _target.SelectedValuePath = "AccountID";
            root.Children.Add(FormKit.MultiField("سبب الإقفال", out _reason, 70));
            StackPanel bar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Button cancel = FormKit.OutlineActionButton("إلغاء", 92d, false);
            cancel.Click += (s, e) => { DialogResult = false; Close(); };
            Button save = FormKit.ActionButton("حفظ الإقفال", FormKit.SuccessBrush(), Brushes.White, 120);
            save.Margin = new Thickness(8, 0, 0, 0);
            save.Click += (s, e) => Save();
            bar.Children.Add(cancel);
            bar.Children.Add(save);
            root.Children.Add(bar);
            Content = root;
            // The preview is built when the window loads, not in the constructor, so the first
            // service call happens once the window is shown.
            Loaded += (s, e) => BuildPreview();
        }
        private void BuildPreview()
        {
            try
            {
                // With no date picked, today is used. The time part is dropped; Save applies the
                // same fallback.
                DateTime date = (_date.SelectedDate ?? DateTime.Today).Date;
                OpeningBalanceOffsetClosingService service = new OpeningBalanceOffsetClosingService();
                _preview = service.BuildPreview(date);
                // Setting ItemsSource resets the selection, so the previous AccountID is captured
                // and restored by value. It is restored only if the new target list still contains
                // it.
                object selected = _target.SelectedValue;
                _target.ItemsSource = _preview.Targets;
                if (selected != null)
                {
                    _target.SelectedValue = selected;
                }

                // Falls back to the first target when nothing could be restored. An empty list
                // leaves no selection, and Save then warns.
                if (_target.SelectedIndex < 0 && _preview.Targets.Count > 0)
                {
                    _target.SelectedIndex = 0;
                }

                // The sign gives the side: zero or positive reads as credit, negative as debit.
                // For example, -1500.5 is shown as "1,500.50" with the debit word.
                decimal creditNature = _preview.CreditNatureBalance;
                // With no OffsetCaption, only BlockReason is shown. Otherwise the line shows the
                // date, caption and amount, and BlockReason is added on a new line when CanPost is
                // false.
                _balance.Text = string.IsNullOrWhiteSpace(_preview.OffsetCaption)
                    ? _preview.BlockReason
                    : "التاريخ: " + date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " - " +
                      _preview.OffsetCaption + " بمبلغ " +
                      Math.Abs(creditNature).ToString("N2", System.Globalization.CultureInfo.InvariantCulture) +
                      (creditNature >= 0m ? " دائن." : " مدين.") +
                      (_preview.CanPost ? string.Empty : Environment.NewLine + _preview.BlockReason);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "حساب حركة الإقفال الافتتاحي غير مكتملة",
                    "AppOpeningBalanceOffsetClosingWpfDialog.cs",
                    null, "معاينة/إقفال الرصيد الافتتاحي", null, null, null,
                    DaqiqErrorSeverity.Error);
                _balance.Text = "تعذر تجهيز معاينة الإقفال. راجع سجل الأخطاء العامة.";
            }
        }
        private void Save()
        {
            try
            {
                // Nothing is posted without a stored preview that allows posting. The message
                // falls back to a fixed text when no preview exists.
                if (_preview == null || !_preview.CanPost)
                {
                    DaqiqDialogs.Info(this, Title, _preview?.BlockReason ?? "لا توجد عملية متاحة.", null);
                    return;
                }

                object selected = _target.SelectedValue;
                // The type pattern rejects a missing or non-int value and any id that is not
                // positive.
                if (!(selected is int targetId) || targetId <= 0)
                {
                    DaqiqDialogs.Warn(this, Title, "اختر حساب نتيجة الأعمال الختامي.", null);
                    return;
                }

                string reason = (_reason.Text ?? string.Empty).Trim();
                // The reason must be at least 10 characters after trimming, so padding with spaces
                // does not count.
                if (reason.Length < 10)
                {
                    DaqiqDialogs.Warn(this, Title, "اكتب سبباً كافياً قبل حفظ الإقفال.", null);
                    return;
                }

                DateTime date = (_date.SelectedDate ?? DateTime.Today).Date;
                // The approval text includes the posting date.
                if (_mandatoryApproval != null && !_mandatoryApproval("اعتماد قيد إقفال الرصيد الافتتاحي بتاريخ " + date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
                {
                    return;
                }
                // Post can still refuse; its outcome and message come back in result.
                OpeningBalanceOffsetClosingService.OffsetPostResult result = new OpeningBalanceOffsetClosingService().Post(date, targetId, reason, _userId);
                if (result.Success)
                {
                    DaqiqDialogs.Info(this, Title, result.Message, null);
                }
                else
                {
                    DaqiqDialogs.Warn(this, Title, result.Message, null);
                }

                // On failure the window stays open so the user can change the inputs and retry.
                if (result.Success)
                {
                    ResultMessage = result.Message;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                AdjustmentErrorHandler.HandleError(this, Title, ex, "حفظ إقفال الرصيد الافتتاحي",
                    "AppOpeningBalanceOffsetClosingWpfDialog.cs", nameof(Save));
            }
        }
    }

    /// <summary>
    /// Failure path of the adjustment dialogs: the error is logged with the dialog's file and
    /// method, then shown over the dialog.
    /// </summary>
    internal static class AdjustmentErrorHandler
    {
        /// <summary>
        /// Logs the exception under the file and method name (as "file.method") with the operation.
        /// It then shows an error dialog owned by the given window.
        /// </summary>
        public static void HandleError(Window owner, string title, Exception ex, string operation, string sourceFile, string method)
        {
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, sourceFile + "." + method, sourceFile, null, operation);
            DaqiqDialogs.ErrorFromException(owner, title, operation, null, ex);
        }
    }
}
