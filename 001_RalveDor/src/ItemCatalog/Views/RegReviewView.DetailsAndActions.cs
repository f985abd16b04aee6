/*
 * Part of the register-review view that turns view-model state into screen state and routes the
 * user's actions. RefreshStatistics and UpdateActionButtons read `_viewModel` and `PR` to fill the
 * statistics, paging, footer and button states. Each row's IsTasded flag is mirrored into the
 * shared `TasdedIds` and `CheckedRows` sets, which the footer, share and button logic then read. A
 * details card is built once and then filled for the selected row: header facts appear at once and
 * the register lines load asynchronously, with a guard against stale results. Open, print,
 * attachments, share and new actions check busy state and permissions before calling
 * `_navigation`, and static helpers build export rows and escape CSV fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using WinDialog = System.Windows.Forms.IWin32Window;

namespace ItemCatalog.Views
{
    internal sealed partial class RegReviewView : UserControl
    {
        /// <summary>
        /// Export column headers. BuildExportRow returns its 15 values in this same order, so
        /// adding or moving a column means changing both.
        /// </summary>
        private static readonly string[] ExportHeaders = new string[]
        {
            "#", "رقم السند", "التاريخ", "نوع القيد",
            "الحالة", "المستخدم", "المعتمد من", "الشرح",
            "مدين", "دائن", "مدين عملة أجنبية", "دائن عملة أجنبية", "العملة", "غير متوازن", "مرحل"
        };

        /// <summary>
        /// Headers of the columns that hold numbers: the serial and the four amounts that
        /// BuildExportRow formats with the invariant culture.
        /// </summary>
        private static readonly string[] ExportNumericHeaders = new string[]
        {
            "#", "مدين", "دائن", "مدين عملة أجنبية", "دائن عملة أجنبية"
        };

        private void RefreshStatistics()
        {
            // On error, only the error bar and status change before returning, so the statistics,
            // paging buttons and row subscriptions keep their previous state.
            if (!string.IsNullOrEmpty(_viewModel.LastError))
            {
                _errorText.Text = _viewModel.LastError;
                _errorBar.Visibility = Visibility.Visible;
                _statusText.Text = "حدث خطأ أثناء قراءة البيانات";
                return;
            }
            else _errorBar.Visibility = Visibility.Collapsed;

            _statCount.Text = _viewModel.Totals.MatchingCount.ToString(UiFormats.Int);
            _statDebit.Text = _viewModel.Totals.TotalDebitSum.ToString(UiFormats.Decimal2);
            _statCredit.Text = _viewModel.Totals.TotalCreditSum.ToString(UiFormats.Decimal2);
            _statUnbalanced.Text = _viewModel.Totals.UnbalancedCount.ToString(UiFormats.Int);
            _statUnbalanced.Foreground = _viewModel.Totals.UnbalancedCount > 0 ? FormKit.DangerBrush() : FormKit.TextBrush();

            // PageIndex is zero-based and shown plus one; PageIndex 0 with PageCount 3 reads as
            // page 1 of 3.
            _pageInfo.Text = "صفحة " + (_viewModel.PageIndex + 1).ToString(UiFormats.Int) + " من " + _viewModel.PageCount.ToString(UiFormats.Int);

            _statusText.Text = _viewModel.TotalCount == 0
                ? "لا توجد سندات قيد مطابقة للفلاتر الحالية"
                : "جاهزة";

            bool hasData = _viewModel.TotalCount > 0;
            _grid.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
            if (_emptyState != null) _emptyState.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
            // With no results PageCount is 0, so first is true and last is true (0 >= -1), and all
            // four paging buttons are disabled; PageIndex 1 of 3 enables all four.
            bool first = _viewModel.PageIndex <= 0;
            bool last = _viewModel.PageIndex >= _viewModel.PageCount - 1;
            _btnFirst.IsEnabled = !first; _btnPrev.IsEnabled = !first;
            _btnNext.IsEnabled = !last; _btnLast.IsEnabled = !last;

            foreach (RegRowViewModel row in _viewModel.Rows)
            {
                // Removing before adding keeps exactly one subscription per row even if the same
                // row object survives several refreshes; removing a handler that was never added
                // does nothing.
                row.PropertyChanged -= OnRowPropertyChanged;
                row.PropertyChanged += OnRowPropertyChanged;
            }
            UpdateFooterTotals();
            UpdateActionButtons();
        }

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the check flag matters here; other row property changes are ignored.
            if (e.PropertyName != "IsTasded") return;
            RegRowViewModel row = sender as RegRowViewModel; if (row == null) return;
            if (row.IsTasded)
            {
                // Both sets are keyed by RegHeadId rather than by row object, so they do not
                // depend on which Rows collection is currently loaded.
                _viewModel.TasdedIds.Add(row.Dto.RegHeadId);
                // The indexer is used rather than Add, so checking an id that is already present
                // overwrites it instead of throwing.
                _viewModel.CheckedRows[row.Dto.RegHeadId] = row.Dto;
            }
            else
            {
                _viewModel.TasdedIds.Remove(row.Dto.RegHeadId);
                _viewModel.CheckedRows.Remove(row.Dto.RegHeadId);
            }
            UpdateFooterTotals();
            UpdateActionButtons();
        }

        private void UpdateFooterTotals()
        {
            // Counts and sums cover only the rows of the current page, while the selected count
            // below comes from TasdedIds as a whole.
            string txt = "الصفحة الحالية: " + _viewModel.Rows.Count.ToString(UiFormats.Int) + " سند | مدين " + _viewModel.Rows.Sum(r => r.TotalDebit).ToString(UiFormats.Decimal2) + " | دائن " + _viewModel.Rows.Sum(r => r.TotalCredit).ToString(UiFormats.Decimal2);
            if (_viewModel.TasdedIds.Count > 0) txt += "    |    المحدد للتسديد: " + _viewModel.TasdedIds.Count.ToString(UiFormats.Int) + " سند";
            _footerText.Text = txt;
        }

        // ---------------- Details card (read-only) ----------------
        private Border BuildDetailsPanel()
        {
            // Builds the card once and stores the status text, header panel, lines summary and
            // lines grid in fields that ShowDetailsAsync and ShowRegLines later fill. Top-docked
            // rows stack in the order they are added.
            var card = new DockPanel { Width = 430 };

            var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(titleRow, Dock.Top);
            titleRow.Children.Add(new TextBlock { Text = "تفاصيل سند القيد", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.TextBrush(), VerticalAlignment = VerticalAlignment.Center });
            var closeBtn = FormKit.OutlineActionButton("إغلاق", 34, accent: false);
            closeBtn.ToolTip = "إغلاق التفاصيل";
            closeBtn.Click += OnCloseDetailsClicked;
            DockPanel.SetDock(closeBtn, Dock.Left);
            titleRow.Children.Add(closeBtn);
            card.Children.Add(titleRow);

            var actionsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnOpenReg = FormKit.OutlineActionButton("فتح", 90, accent: false);
            btnOpenReg.Click += OnOpenRegClicked;
            var btnPrint = FormKit.OutlineActionButton("طباعة", 80, accent: false);
            btnPrint.Click += OnPrintClicked;
            var btnAttach = FormKit.OutlineActionButton("المرفقات", 85, accent: false);
            btnAttach.Click += OnDetailsAttachmentsClicked;
            var btnExport = FormKit.OutlineActionButton("تصدير", 90, accent: false);
            btnExport.Click += OnCopyRegHeadCodeClicked;
            foreach (var b in new[] { btnOpenReg, btnPrint, btnAttach, btnExport })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                actionsRow.Children.Add(b);
            }
            DockPanel.SetDock(actionsRow, Dock.Top);
            card.Children.Add(actionsRow);

            _detailsStatus = new TextBlock { Foreground = FormKit.MutedBrush(), Margin = new Thickness(2, 0, 2, 6), TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(_detailsStatus, Dock.Top);
            card.Children.Add(_detailsStatus);

            _detailsHeaderPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_detailsHeaderPanel, Dock.Top);
            card.Children.Add(_detailsHeaderPanel);

            _detailsLinesSummary = new TextBlock { Foreground = FormKit.MutedBrush(), FontSize = 12, Margin = new Thickness(2, 0, 2, 4) };
            DockPanel.SetDock(_detailsLinesSummary, Dock.Top);
            card.Children.Add(_detailsLinesSummary);

            // The lines grid is added last with no dock, so as the DockPanel's last child it fills
            // the height left under the top rows.
            _linesGrid = FormKit.MakeGrid();
            _linesGrid.IsReadOnly = true;
            _linesGrid.RowHeight = 30;
            _linesGrid.FontSize = 11.8;
            card.Children.Add(_linesGrid);

            var border = FormKit.Card(new Thickness(12), 12, card);
            border.Margin = new Thickness(12, 0, 0, 0);
            // Starts collapsed; ToggleDetailsVisibility controls when the card is visible.
            border.Visibility = Visibility.Collapsed;
            return border;
        }

        private void ToggleDetailsVisibility()
        {
            _detailsVisible = !_detailsVisible;
            _detailsCard.Visibility = _detailsVisible ? Visibility.Visible : Visibility.Collapsed;
            // Details load only when the card becomes visible; hiding it skips the load.
            if (_detailsVisible) ShowDetailsAsync();
        }

        private void CopyTextToClipboard(string value, string label)
        {
            // Blank values give a toast instead of clearing the clipboard. Clipboard.SetText can
            // throw when another process holds the clipboard, which is reported as a toast.
            if (string.IsNullOrWhiteSpace(value)) { _toast.Show("لا يوجد " + label + " للنسخ", false); return; }
            try { System.Windows.Clipboard.SetText(value); _toast.Show("تم نسخ " + label + ": " + value, true); }
            catch (Exception) { _toast.Show("تعذر الوصول للحافظة", false); }
        }

        /// <summary>
        /// async void, so it runs fire-and-forget from event handlers. The header rows are drawn
        /// from the row already in memory, and the lines arrive later. If regHeadId 10 is selected
        /// and then 12 before 10's lines return, the call for 10 stops at the identity check and
        /// never overwrites 12's view.
        /// </summary>
        private async void ShowDetailsAsync()
        {
            RegRowViewModel row = SelectedRow;
            if (!_detailsVisible || row == null) return;
            _detailsHeaderPanel.Children.Clear();
            _detailsStatus.Text = "جاري تحميل التفاصيل...";

            int regHeadId = row.Dto.RegHeadId;
            // The load starts before the header rows are built, so the query runs while the panel
            // is being filled.
            var linesTask = _viewModel.LoadLinesAsync(regHeadId);
            AppendDetailRows(row);

            // Yields so the UI can render the loading text and header rows before awaiting the
            // lines.
            await System.Threading.Tasks.Task.Yield();
            RegLinesDto lines = await linesTask;
            RegRowViewModel current = SelectedRow;
            // The selection may have changed, or been cleared, during the await.
            if (current == null || current.Dto.RegHeadId != regHeadId) return;
            ShowRegLines(lines);
        }

        /// <summary>
        /// The balance, currency and block-reason rows are added only when they apply, so the
        /// number of detail rows varies.
        /// </summary>
        private void AppendDetailRows(RegRowViewModel row)
        {
            AddDetailRow("رقم السند", row.RegHeadCode);
            AddDetailRow("تاريخ الإنشاء", MelroliaFormats.FormatDateTime(row.Dto.CreatedDate, "جاري التنفيذ"));
            AddDetailRow("نوع القيد", row.RegTypeName);
            AddDetailRow("حالة القيد", row.StatusText);
            AddDetailRow("المستخدم", row.UserName);
            // A blank approver shows a dash; the approval time is appended only when ApprovedAt
            // has a value.
            AddDetailRow("المعتمد من", string.IsNullOrWhiteSpace(row.Dto.ApproverName) ? "—" : row.Dto.ApproverName + (row.Dto.ApprovedAt.HasValue ? " في " + MelroliaFormats.FormatDateTime(row.Dto.ApprovedAt, "جاري التنفيذ") : string.Empty));
            AddDetailRow("إجمالي المدين", row.TotalDebit.ToString(UiFormats.Decimal2));
            AddDetailRow("إجمالي الدائن", row.TotalCredit.ToString(UiFormats.Decimal2));
            if (row.IsUnbalanced) AddDetailRow("التوازن", "السند غير متوازن — إجمالي المدين ≠ إجمالي الدائن");
            if (!string.IsNullOrWhiteSpace(row.CurrencyCode)) AddDetailRow("العملة", row.CurrencyCode);
            if (!string.IsNullOrWhiteSpace(row.Dto.BlockReason)) AddDetailRow("سبب الحظر", row.Dto.BlockReason);
            AddDetailRow("الشرح", row.Notes);
        }

        private void ShowRegLines(RegLinesDto lines)
        {
            // A missing or not-found result changes only the status text; the grid keeps whatever
            // columns and items it already had.
            if (lines == null || !lines.Found) { _detailsStatus.Text = "تعذر العثور على السند"; return; }
            _detailsStatus.Text = "جاهزة";
            // Columns are rebuilt on every load, so they are cleared first to avoid duplicates.
            _linesGrid.Columns.Clear();
            FormKit.AddRoleColumn(_linesGrid, "#", "الرقم التسلسلي", MelroliaColumnRole.Code, 0, null, false);
            FormKit.AddRoleColumn(_linesGrid, "الحساب", "اسم الحساب", MelroliaColumnRole.PrimaryText, 100, null, false);
            FormKit.AddRoleColumn(_linesGrid, "مدين", "المبلغ المدين", MelroliaColumnRole.Number, 0, UiFormats.Decimal2, false);
            FormKit.AddRoleColumn(_linesGrid, "دائن", "المبلغ الدائن", MelroliaColumnRole.Number, 0, UiFormats.Decimal2, false);
            FormKit.AddRoleColumn(_linesGrid, "الشرح", "شرح السطر", MelroliaColumnRole.Description, 80, null, false);
            // Sorting is turned off so the lines keep the order in which they arrive.
            foreach (var c in _linesGrid.Columns) c.CanUserSort = false;
            _linesGrid.ItemsSource = lines.Lines;
            _detailsLinesSummary.Text = "السطور: " + lines.LinesCount.ToString(UiFormats.Int) + " | مدين " + lines.DebitTotal.ToString(UiFormats.Decimal2) + " | دائن " + lines.CreditTotal.ToString(UiFormats.Decimal2);
        }

        private void PrintSelectedReg()
        {
            RegRowViewModel selected = SelectedRow;
            // Returns silently when busy, unwired, nothing is selected or permissions are absent;
            // only a missing print permission gets a toast.
            if (_viewModel.IsBusy || _navigation == null || selected == null || PR == null) return;
            if (!PR.CanPrint) { _toast.Show("لا تملك صلاحية طباعة سندات القيد", false); return; }
            _navigation.PrintReg(selected.Dto.RegHeadId);
        }

        private void OpenSelectedAttachments()
        {
            RegRowViewModel selected = SelectedRow;
            // Exceptions from the navigation call are logged and shown as a toast so they do not
            // escape the click handler.
            if (_viewModel.IsBusy || _navigation == null || selected == null || PR == null || !PR.CanView) return;
            try { _navigation.OpenAttachments(selected.Dto.RegHeadId); }
            catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "تعذر فتح شاشة مرفقات سند القيد", "إدارة السندات", null, "مرفقات سند القيد", null, null, null, MelroliaErrorSeverity.Error); _toast.Show("تعذر فتح شاشة مرفقات سند القيد", false); }
        }

        private static List<string> BuildExportRow(RegReviewRowDto d, int serial)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Amounts use DecimalStorage with the invariant culture, so decimal separators do not
            // depend on the user's locale. The serial uses the current culture. A null approver
            // becomes empty.
            return new List<string>
            {
                serial.ToString(),
                d.RegHeadCode,
                MelroliaFormats.FormatDateTime(d.CreatedDate, "جاري التنفيذ"),
                d.RegTypeName,
                d.StatusText,
                d.UserName,
                d.ApproverName ?? string.Empty,
                d.Notes,
                d.TotalDebit.ToString(UiFormats.DecimalStorage, inv),
                d.TotalCredit.ToString(UiFormats.DecimalStorage, inv),
                d.TotalDebitFC.ToString(UiFormats.DecimalStorage, inv),
                d.TotalCreditFC.ToString(UiFormats.DecimalStorage, inv),
                d.CurrencyCode,
                d.IsUnbalanced ? "نعم" : "لا",
                d.IsClosed ? "مرحل" : "جاري التنفيذ"
            };
        }

        private async Task ExportRangeAsync(MelroliaExportRange clicked)
        {
            bool allResults;
            WinDialog owner = ExportDialogs.GetOwnerWindow(this);
            MelroliaExportFormat format;
            // TryResolveExport uses the clicked range, TotalCount and PageSize to decide whether
            // to export all results and in which format; when it returns false, nothing is
            // exported.
            if (!MelroliaExportHelper.TryResolveExport(clicked, _viewModel.TotalCount, RegReviewViewModel.PageSize, out allResults, owner, out format)) return;
            await ExportFormatAsync(allResults, owner, format);
        }

        private static string EscapeCsvField(string value)
        { string v = value ?? string.Empty; if (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) v = "\"" + v.Replace("\"", "\"\"") + "\""; return v; }

        private void ShareCheckedRegs()
        {
            if (_viewModel.IsBusy || _navigation == null || PR == null) return;
            if (!PR.CanPrint) { _toast.Show("لا تملك صلاحية طباعة سندات القيد", false); return; }
            // Checked rows take priority over the grid selection, so checks held in CheckedRows
            // are used even when other rows are highlighted.
            List<int> regIds = _viewModel.CheckedRows.Count > 0 ? _viewModel.CheckedRows.Values.Select(d => d.RegHeadId).ToList() : SelectedRows.Select(row => row.Dto.RegHeadId).ToList();
            // Non-positive ids are dropped and duplicates are removed before the emptiness check.
            regIds = regIds.Where(id => id > 0).Distinct().ToList();
            if (regIds.Count == 0) { _toast.Show("لا توجد سندات قيد محددة للمشاركة", false); return; }
            // A null AccountId is treated as 0 and rejected, so sharing requires a chosen account.
            int accountId = _viewModel.AccountId ?? 0;
            if (accountId <= 0) { _toast.Show("اختر حساباً أولاً لإرسال السندات إليه", false); return; }
            _navigation.ShareRegs(regIds, accountId);
        }

        private void NewReg()
        {
            if (_viewModel.IsBusy || _navigation == null || PR == null || !PR.CanAdd) return;
            _navigation.OpenNewReg();
        }

        private void OpenSelectedReg()
        {
            RegRowViewModel selected = SelectedRow;
            // Opening depends on CanNavigateReg rather than a specific PR flag;
            // UpdateActionButtons uses the same rule for `_btnOpen`.
            if (_viewModel.IsBusy || _navigation == null || selected == null || PR == null || !CanNavigateReg) return;
            _navigation.OpenReg(selected.Dto.RegHeadId);
        }

        // ---------------- Load / events ----------------
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only busy changes affect the buttons; other view-model properties are handled
            // elsewhere.
            if (e.PropertyName == "IsBusy") UpdateActionButtons();
        }

        /// <summary>
        /// Stopping and restarting on each keystroke means the timer fires only after typing pauses
        /// for its full interval.
        /// </summary>
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e) { _textDebounce.Stop(); _textDebounce.Start(); }

        /// <summary>
        /// The `as` cast yields null when nothing is selected or the selected item is not a row.
        /// </summary>
        private RegRowViewModel SelectedRow { get { return _grid.SelectedItem as RegRowViewModel; } }
        private List<RegRowViewModel> SelectedRows { get { return _grid.SelectedItems.OfType<RegRowViewModel>().ToList(); } }

        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionButtons();
            // Selection changes reload the details only while the card is shown.
            if (_detailsVisible) ShowDetailsAsync();
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e) { OpenSelectedReg(); }

        /// <summary>
        /// Returns the same element so it can be used inline while building layouts; it also sets a
        /// fixed right margin of 10.
        /// </summary>
        internal static FrameworkElement SetControlWidth(FrameworkElement element, double width)
        {
            element.Width = width;
            element.Margin = new Thickness(0, 0, 10, 0);
            return element;
        }

        private void UpdateActionButtons()
        {
            // Every button state is recomputed from the busy state, the selection, whether
            // navigation is wired, and PR. Buttons checked for null may not have been created.
            bool busy = _viewModel.IsBusy;
            bool hasSelection = SelectedRow != null;
            bool wired = _navigation != null;
            _btnNew.IsEnabled = !busy && wired && PR != null && PR.CanAdd;
            _btnOpen.IsEnabled = !busy && wired && hasSelection && PR != null && CanNavigateReg;
            // Make-permanent needs the post permission and a selection, but not `_navigation`.
            _btnMakePermanent.IsEnabled = !busy && hasSelection && PR != null && PR.CanPost;
            // Delete accepts either a grid selection or checked rows, and requires both delete and
            // post permissions.
            _btnDelete.IsEnabled = !busy && (hasSelection || _viewModel.CheckedRows.Count > 0) && PR != null && PR.CanDelete && PR.CanPost;
            _btnRefresh.IsEnabled = !busy;
            if (_btnDetails != null) _btnDetails.IsEnabled = !busy && PR != null && PR.CanView;
            if (_btnPrint != null) _btnPrint.IsEnabled = !busy && wired && hasSelection && PR != null && PR.CanPrint;
            if (_btnAttachments != null) _btnAttachments.IsEnabled = !busy && wired && hasSelection && PR != null && PR.CanView;
            if (_btnExport != null) _btnExport.IsEnabled = !busy && PR != null && PR.CanView && PR.CanExport;
            // Same selection rule as delete, but gated by the print permission, matching the check
            // in ShareCheckedRegs.
            if (_btnWhatsApp != null) _btnWhatsApp.IsEnabled = !busy && wired && (_viewModel.CheckedRows.Count > 0 || hasSelection) && PR != null && PR.CanPrint;
        }
    }
}
