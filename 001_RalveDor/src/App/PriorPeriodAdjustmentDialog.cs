/*
 * Collects, previews and posts a prior-period adjustment. The adjustment is either an error
 * correction or a policy change. The user supplies a period, an original counter account and its
 * side, a tax-inclusive amount and tax rate, a materiality flag with a result account for the
 * immaterial case, and a reason. Accounts load into two lookups when the window loads.
 * BuildRequest snapshots the form into an AdjustmentRequest each time it is called. BuildPreview
 * sends that request to PriorPeriodAdjustmentService and writes the outcome into the _preview text
 * block. Save rebuilds the preview, asks for confirmation using that text, runs the optional
 * approval with the debit total, then posts a freshly built request. CopyDisclosure puts the
 * service's disclosure text for the active fiscal year on the clipboard.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
namespace App
{
    /// <summary>
    /// نافذة تصحيح الفترات السابقة بمسارَي خطأ الترحيل والسياسات المحاسبية.
    /// </summary>
    internal sealed class PriorPeriodAdjustmentDialog : Window
    {
        private readonly int _userId;
        /// <summary>
        /// Optional approval step that returns false to cancel posting. When null, the step is
        /// skipped.
        /// </summary>
        private readonly Func<string, bool> _mandatoryApproval;
        /// <summary>
        /// _rbError and _rbPolicy share one parent panel, so WPF treats them as one exclusive
        /// group. Error correction starts selected.
        /// </summary>
        private readonly RadioButton _rbError;
        private readonly RadioButton _rbPolicy;
        private readonly TextBox _period;
        private readonly DaqiqAccountLookup _counter;
        /// <summary>
        /// Side of the original counter account. Only _rbCounterDebit is read, as CounterIsDebited;
        /// credit is the default.
        /// </summary>
        private readonly RadioButton _rbCounterCredit;
        private readonly RadioButton _rbCounterDebit;
        private readonly TextBox _amount;
        private readonly TextBox _taxRate;
        private readonly CheckBox _material;
        private readonly DaqiqAccountLookup _resultAccount;
        private readonly TextBox _reason;
        /// <summary>
        /// Shows the preview outcome or load and preview errors. Save reuses its text inside the
        /// confirmation prompt.
        /// </summary>
        private readonly TextBlock _preview;
        public string ResultMessage { get; private set; } = string.Empty;

        public PriorPeriodAdjustmentDialog(int userId, Func<string, bool> mandatoryApproval)
        {
            _userId = userId;
            _mandatoryApproval = mandatoryApproval;
            Title = "تسوية الفترات السابقة";
            Width = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = Brushes.White;
            ShowInTaskbar = false;
            FontFamily = FormKit.UiFont();
            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock {
                Text = "اختر نوع التسوية قبل الإدخال. خطأ الترحيل يفتح فترة مقفولة مؤقتاً بواسطة إداري معتمد، أما تغيير السياسة فلا يتجاوز القفل ويعرض تعديل الحركات التالية في الإفصاح.",
                TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 0, 0, 12)});
            StackPanel kind = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _rbError = new RadioButton { Content = "خطأ في قيد سابق", IsChecked = true, Margin = new Thickness(0, 0, 18, 0) };
            _rbPolicy = new RadioButton { Content = "تغيير في سياسة محاسبية" };
            kind.Children.Add(_rbError); kind.Children.Add(_rbPolicy); root.Children.Add(kind);
            // The period text is passed on trimmed and as typed; the dialog does no format check
            // of its own.
            root.Children.Add(FormKit.Field("الفترة المشمولة (YYYY-MM)", out _period));
            root.Children.Add(FormKit.FieldBase("الحساب المقابل الأصلي"));
            _counter = new DaqiqAccountLookup(false);
            _counter.Margin = new Thickness(0, 0, 0, 8);
            root.Children.Add(_counter);
            StackPanel side = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _rbCounterCredit = new RadioButton { Content = "دائن", IsChecked = true, Margin = new Thickness(0, 0, 18, 0) };
            _rbCounterDebit = new RadioButton { Content = "مدين" };
            side.Children.Add(_rbCounterCredit); side.Children.Add(_rbCounterDebit); root.Children.Add(side);
            Grid numbers = new Grid();
            numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var amountField = FormKit.NumberField("المبلغ شامل الضريبة", out _amount);
            var rateField = FormKit.NumberField("نسبة الضريبة %", out _taxRate);
            // Tax rate defaults to 15 percent.
            _taxRate.Text = "15";
            Grid.SetColumn(amountField, 0); Grid.SetColumn(rateField, 2); numbers.Children.Add(amountField); numbers.Children.Add(rateField);
            root.Children.Add(numbers);
            // Material starts checked, which is why the result account lookup below starts
            // disabled. The Checked and Unchecked handlers keep the two in step afterwards.
            _material = FormKit.Check("الفترة والأثر مهمان"); _material.IsChecked = true;
            root.Children.Add(_material);
            root.Children.Add(FormKit.FieldBase("حساب النتائج لغير المهم"));
            _resultAccount = new DaqiqAccountLookup(false);
            _resultAccount.Margin = new Thickness(0, 0, 0, 8);
            // BuildRequest still sends this lookup's selection even while it is disabled.
            _resultAccount.IsEnabled = false;
            root.Children.Add(_resultAccount);
            _material.Checked += (s, e) => _resultAccount.IsEnabled = false;
            _material.Unchecked += (s, e) => _resultAccount.IsEnabled = true;
            root.Children.Add(FormKit.MultiField("سبب التسوية", out _reason, 64));
            _preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.PrimaryBrush(), Margin = new Thickness(0, 4, 0, 8) };
            root.Children.Add(_preview);
            StackPanel bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            Button cancel = FormKit.OutlineActionButton("إلغاء", 92d, false);
            cancel.Click += (s, e) => { DialogResult = false; Close(); };
            Button preview = FormKit.OutlineActionButton("معاينة الأثر", 130d, false);
            preview.Margin = new Thickness(8, 0, 0, 0); preview.Click += (s, e) => BuildPreview();
            Button copy = FormKit.ActionButton("نسخ الإفصاح", Brushes.White, FormKit.TextBrush(), 96); copy.Margin = new Thickness(8, 0, 0, 0);
            copy.Click += (s, e) => CopyDisclosure();
            Button save = FormKit.ActionButton("ترحيل التسوية", FormKit.SuccessBrush(), Brushes.White, 130); save.Margin = new Thickness(8, 0, 0, 0);
            save.Click += (s, e) => Save();
            bar.Children.Add(cancel); bar.Children.Add(preview); bar.Children.Add(copy); bar.Children.Add(save); root.Children.Add(bar);
            // The ScrollViewer caps the window at 760 so a long multi-line preview scrolls instead
            // of growing the window.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };
            // Accounts load once the window has loaded. Until then both lookups have no source.
            Loaded += (s, e) => LoadAccounts();
        }

        private void LoadAccounts()
        {
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                // Counter accounts are active, allow posting and belong to the four listed account
                // types, ordered by code. Each row carries AccountID, AccountCaption and
                // TypeCaption.
                _counter.SetSource(db.GetData(
                    "SELECT a.AccountID, CONCAT(a.AccountCode, ' - ', a.AccountName) AccountCaption, at.AccountType TypeCaption FROM accounts a JOIN accounttypes at ON at.AccountTypeID = a.AccounttypeID WHERE a.IsActive = 1 AND a.AllowPosting = 1 AND at.AccountType IN ('ذمم مدينة','ذمم دائنة','مخزون','تسويات مرحلية') ORDER BY a.AccountCode"));
                // The result-account lookup uses the same columns and filters, restricted to the
                // two listed account types.
                _resultAccount.SetSource(db.GetData(
                    "SELECT a.AccountID, CONCAT(a.AccountCode, ' - ', a.AccountName) AccountCaption, at.AccountType TypeCaption FROM accounts a JOIN accounttypes at ON at.AccountTypeID = a.AccounttypeID WHERE a.IsActive = 1 AND a.AllowPosting = 1 AND at.AccountType IN ('مصروفات','إيرادات') ORDER BY a.AccountCode"));
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "حسابات نافذة تسوية الفترات السابقة غير مكتملة", "AppPriorPeriodAdjustmentWpfDialog.cs",
                    null, "تحميل شجرة الحسابات لتسوية الفترة السابقة", null, null, null, DaqiqErrorSeverity.Error);
                // On failure both lookups are left without a source, and the reason is shown in
                // the preview area.
                _preview.Text = "تعذر تحميل الحسابات. راجع سجل الأخطاء العامة.";
            }
        }

        private PriorPeriodAdjustmentService.AdjustmentRequest BuildRequest()
        {
            // The parse success flags are not checked, so the request carries whatever values the
            // parse leaves in gross and rate.
            FormKit.TryParseUserDecimal(_amount.Text, out decimal gross);
            FormKit.TryParseUserDecimal(_taxRate.Text, out decimal rate);
            // The kind is a policy change only when _rbPolicy is explicitly checked; any other
            // state, including null, means error correction.
            return new PriorPeriodAdjustmentService.AdjustmentRequest
            {
                Kind = _rbPolicy.IsChecked == true
                    ? PriorPeriodAdjustmentService.AdjustmentKind.PolicyChange
                    : PriorPeriodAdjustmentService.AdjustmentKind.ErrorCorrection,
                AffectedPeriod = (_period.Text ?? string.Empty).Trim(),
                CounterAccountID = _counter.SelectedAccountId,
                CounterIsDebited = _rbCounterDebit.IsChecked == true,
                GrossAmount = gross,
                TaxRatePercent = rate,
                IsMaterial = _material.IsChecked == true,
                ImmaterialResultAccountID = _resultAccount.SelectedAccountId,
                Reason = (_reason.Text ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Returns the service preview, or null after logging if the service throws. In both cases
        /// _preview is updated.
        /// </summary>
        private PriorPeriodAdjustmentService.AdjustmentPreview BuildPreview()
        {
            try
            {
                PriorPeriodAdjustmentService.AdjustmentPreview preview = new PriorPeriodAdjustmentService().BuildPreview(BuildRequest());
                // When posting is allowed, the text shows the posting date, the current fiscal
                // year name, one line per entry caption and the summary. Otherwise only
                // BlockReason is shown.
                _preview.Text = preview.CanPost
                    ? "تاريخ الترحيل: " + preview.PostingDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) +
                      " | السنة المالية الحاضرة: " + preview.FiscalYearName + " | القيود:" + Environment.NewLine +
                      string.Join(Environment.NewLine, preview.LineCaptions) + Environment.NewLine + preview.Summary
                    : preview.BlockReason;
                return preview;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "معاينة تسوية الفترة السابقة غير مكتملة", "AppPriorPeriodAdjustmentWpfDialog.cs",
                    null, "معاينة تسوية الفترة السابقة", null, null, null, DaqiqErrorSeverity.Error);
                _preview.Text = "تعذرت معاينة التسوية. راجع سجل الأخطاء العامة.";
                return null;
            }
        }

        private void Save()
        {
            try
            {
                // The preview is rebuilt from the current form, so edits made after the last
                // preview click are included. A blocked or failed preview returns silently because
                // its reason is already on screen.
                PriorPeriodAdjustmentService.AdjustmentPreview preview = BuildPreview();
                if (preview == null || !preview.CanPost)
                {
                    return;
                }

                // The user confirms against the exact preview text just shown.
                if (!DaqiqDialogs.Confirm(this, Title, _preview.Text + Environment.NewLine + Environment.NewLine + "هل تعتمد ترحيل هذه التسوية؟",
                        "تأكيد الترحيل", "إلغاء"))
                {
                    return;
                }
                // The approval text carries the sum of Debit over the preview lines. For example,
                // lines with debits 1000 and 150 give "1,150.00".
                if (_mandatoryApproval != null && !_mandatoryApproval("اعتماد تسوية فترة سابقة بإجمالي مدين " + preview.Lines.Sum(l => l.Debit).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)))
                {
                    return;
                }
                // The request is built again from the form rather than reused from the preview
                // call.
                PriorPeriodAdjustmentService.AdjustmentResult result = new PriorPeriodAdjustmentService().Post(BuildRequest(), _userId);
                if (result.Success)
                {
                    DaqiqDialogs.Info(this, Title, result.Message, null);
                }
                else
                {
                    DaqiqDialogs.Warn(this, Title, result.Message, null);
                }

                if (result.Success)
                {
                    // The caller's message is built from RegHeadCode, not from result.Message.
                    ResultMessage = "تم ترحيل التسوية تحت القيد " + result.RegHeadCode;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                AdjustmentErrorHandler.HandleError(this, Title, ex, "ترحيل تسوية فترة سابقة",
                    "AppPriorPeriodAdjustmentWpfDialog.cs", nameof(Save));
            }
        }

        private void CopyDisclosure()
        {
            try
            {
                // The disclosure covers the fiscal year set as active in the app settings, not the
                // period typed in the form.
                int fy = AppSettings2.Default.ActiveFiscalYearID;
                string text = new PriorPeriodAdjustmentService().BuildDisclosureText(fy);
                // Any clipboard failure falls into the catch below and is logged.
                System.Windows.Clipboard.SetText(text);
                // The full disclosure text is also shown to the user, followed by a note that it
                // was copied.
                DaqiqDialogs.Info(this, "غير محقق الإقفال", text + Environment.NewLine + Environment.NewLine + "تم نسخ النص إلى الحافظة.", null);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "نسخ إفصاح تسوية الفترة السابقة غير مكتمل", "AppPriorPeriodAdjustmentWpfDialog.cs",
                    null, "نسخ إفصاح تسوية الفترة السابقة", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.Warn(this, Title, "تعذر تجهيز الإفصاح. راجع سجل الأخطاء العامة.", null);
            }
        }
    }
}
