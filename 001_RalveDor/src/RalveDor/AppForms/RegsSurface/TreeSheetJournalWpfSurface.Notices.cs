using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        public sealed class RegTypeOpt
        {
            public int ID { get; set; }
            public string Name { get; set; }
        }

        public sealed class CostCenterOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        private void ShowNotice(string text, MessageKind kind)
        {
            if (_gridNoticeBar == null || _lblNoticeMessage == null || _gridNoticeIconBadge == null || _lblNoticeIcon == null) return;
            string cleaned = (text ?? string.Empty).Trim();
            while (cleaned.StartsWith("⚠", StringComparison.Ordinal) || cleaned.StartsWith("✓", StringComparison.Ordinal) ||
                   cleaned.StartsWith("∅", StringComparison.Ordinal) || cleaned.StartsWith("ⓘ", StringComparison.Ordinal))
            {
                cleaned = cleaned.Substring(1).TrimStart();
                if (cleaned.StartsWith(":", StringComparison.Ordinal)) cleaned = cleaned.Substring(1).TrimStart();
            }
            if (string.IsNullOrWhiteSpace(cleaned)) return;

            Color bg, border, iconBg, fg;
            string icon;
            double secs;
            switch (kind)
            {
                case MessageKind.Success:
                    bg = Color.FromRgb(0xDC, 0xFC, 0xE7);
                    border = Color.FromRgb(0x16, 0xA3, 0x4A);
                    iconBg = Color.FromRgb(0x16, 0xA3, 0x4A);
                    fg = Color.FromRgb(0x14, 0x53, 0x2D);
                    icon = "✓";
                    secs = 5.5;
                    break;
                case MessageKind.Warning:
                    bg = Color.FromRgb(0xFE, 0xF3, 0xC7);
                    border = Color.FromRgb(0xD9, 0x77, 0x06);
                    iconBg = Color.FromRgb(0xD9, 0x77, 0x06);
                    fg = Color.FromRgb(0x78, 0x35, 0x0F);
                    icon = "⚠";
                    secs = 7.5;
                    break;
                default:
                    bg = Color.FromRgb(0xFE, 0xE2, 0xE2);
                    border = Color.FromRgb(0xDC, 0x26, 0x26);
                    iconBg = Color.FromRgb(0xDC, 0x26, 0x26);
                    fg = Color.FromRgb(0x7F, 0x1D, 0x1D);
                    icon = "⛔";
                    secs = 9.5;
                    break;
            }
            _gridNoticeBar.Background = new SolidColorBrush(bg);
            _gridNoticeBar.BorderBrush = new SolidColorBrush(border);
            _gridNoticeIconBadge.Background = new SolidColorBrush(iconBg);
            _lblNoticeIcon.Foreground = Brushes.White;
            _lblNoticeIcon.Text = icon;
            _lblNoticeMessage.Foreground = new SolidColorBrush(fg);
            _lblNoticeMessage.Text = cleaned;
            _gridNoticeBar.Visibility = Visibility.Visible;
            if (_noticeAutoHideTimer != null)
            {
                _noticeAutoHideTimer.Stop();
                _noticeAutoHideTimer.Interval = TimeSpan.FromSeconds(secs);
                _noticeAutoHideTimer.Start();
            }
        }

        private void ShowError(string text)
        {
            ShowNotice(text, MessageKind.Error);
        }

        private void HideNotice()
        {
            _noticeAutoHideTimer?.Stop();
            if (_gridNoticeBar != null) _gridNoticeBar.Visibility = Visibility.Collapsed;
        }
        private static void AddFormField(Grid footer, int col, string label, FrameworkElement control, bool isLast = false)
        {
            var fp = new StackPanel { Margin = new Thickness(0, 0, isLast ? 0 : 6, 0) };
            fp.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
                Margin = new Thickness(0, 0, 0, 2),
            });
            fp.Children.Add(control);
            Grid.SetColumn(fp, col);
            footer.Children.Add(fp);
        }

        private static TextBox CreateNoticeTextBox(bool isRo)
        {
            return new TextBox
            {
                Height = 30,
                IsReadOnly = isRo,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(7, 2, 7, 2),
                Background = isRo ? new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)) : Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                BorderThickness = new Thickness(1),
            };
        }
        private static CheckBox CreateCheckBox(string text, string tip)
        {
            var cb = new CheckBox
            {
                Content = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0),
                Cursor = Cursors.Hand,
            };
            FormKit.Tooltip(cb, tip);
            return cb;
        }

        private static Button CreateActionButton(string text, string tip, Action onClick)
        {
            var b = FormKit.OutlineActionButton(text, 0, false);
            b.Height = 28;
            b.Padding = new Thickness(8, 0, 8, 0);
            b.MinWidth = 0;
            b.Width = double.NaN;
            b.FontSize = 11;
            b.Margin = new Thickness(0, 0, 5, 0);
            FormKit.Tooltip(b, tip);
            b.Click += (_, __) => onClick();
            return b;
        }

        private static TextBlock CreateBadgeText(string text, Color bgColor, Color textColor, out Border badgeBorder)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 11.2,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(textColor),
                VerticalAlignment = VerticalAlignment.Center,
            };
            badgeBorder = new Border
            {
                Background = new SolidColorBrush(bgColor),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 5, 0),
                Child = tb
            };
            return tb;
        }

        /// <summary>
        /// فتح شاشة اليومية الشجرية مُلحقة بإطار الحاوية الرئيس للبرنامج (MdiParent).
        /// إذا تعذّر تحديد الحاوية يُفتح الإطار مستقلّاً.
        /// </summary>
        public static void OpenWithPeriodSummaryBalances(int fiscalYearId, DateTime asOfDate, IReadOnlyList<(int accountId, decimal debit, decimal credit)> lines, System.Windows.Forms.IWin32Window owner)
        {
            if (lines == null || lines.Count == 0) return;

            var host = new RalveDor.AppForms._Regs.FrmTreeSheetJournalWpfHost();
            var parentForm = RalveDor.AppForms.Home.MelroliaMainWindow.CurrentMdiParent ?? ((owner as System.Windows.Forms.Form)?.MdiParent);
            if (parentForm != null)
            {
                RalveDor.AppForms.Home.DaqiqScreenHostPolicy.HostAsMdiChild(host, parentForm, "tsJournalPeriodSummary");
                host.LoadPeriodSummarySeed(fiscalYearId, asOfDate, lines);
            }
            else
            {
                host.Load += (s, e) =>
                {
                    host.LoadPeriodSummarySeed(fiscalYearId, asOfDate, lines);
                };
                host.Show(owner);
            }
        }

        /// <summary>تجهيز يدوية من تسوية فترية (إبراد نتيجة الفترة).</summary>
        public void ApplyPeriodSummarySeed(int fiscalYearId, DateTime asOfDate, IReadOnlyList<(int accountId, decimal debit, decimal credit)> lines)
        {
            if (lines == null || lines.Count == 0) return;
            ResetForNewVoucher();

            var requiredDate = asOfDate.Date;
            try
            {
                var dt = new DataTable();
                new DatabaseAccess().GetData(
                    @"SELECT StartDate, EndDate FROM tblFiscalYear WHERE ID = @ID LIMIT 1",
                    new[] { new MySqlParameter("@ID", MySqlDbType.Int32) { Value = fiscalYearId } },
                    dt);
                if (dt.Rows.Count > 0)
                {
                    var start = Convert.ToDateTime(dt.Rows[0]["StartDate"]).Date;
                    var end = Convert.ToDateTime(dt.Rows[0]["EndDate"]).Date;
                    requiredDate = DateTime.Today >= start && DateTime.Today < end ? DateTime.Today : end;
                }
            }
            catch { }
            _cboRegType.SelectedValue = 6;
            _dtDate.SelectedDate = requiredDate;
            _txtNotes.Text = "رصيد افتتاحي للنظام (تم استيرادها من مرفق جدول الأرصدة الفترية)";
            _overrideSourceDocType = "TreeSheet_PeriodSummaryClosure";

            var relatedAccounts = lines.Select(x => x.accountId).Where(id => id > 0).Distinct().ToList();
            ReloadAccountTree(false, relatedAccounts);

            var byId = _allNodes.Where(x => !x.IsSupportFolder).ToDictionary(x => x.SngId);
            foreach (var (accountId, debit, credit) in lines)
            {
                if (!byId.TryGetValue(accountId, out var node)) continue;
                node.AssignAmountsSilently(debit, credit, string.Empty, null);
                ExpandAncestors(node);
            }

            TreeSheetJournalService.RecomputeAllRollups(_allNodes);
            _chkAffectedOnly.IsChecked = true;
            RefreshVisibleNodes();
            _tracker.MarkDirty();
            ShowNotice($"✓ تم تجهيز {lines.Count} حركة إبراد من الموازنة الفترية. حدّد مركز التكلفة والعملة ثم احتسب الأرصدة المتقدمة.", MessageKind.Success);
        }

        private static readonly (string Marker, string Reason)[] PeriodicEngineMarkers = new[]
        {
            ("TREE_SHEET_PERIODIC_ADJUSTMENT:", nameof(TreeJournalValues.PrdAdjustmentMarker)),
            ("TREE_SHEET_INVENTORY_ADJUSTMENT:", nameof(TreeJournalValues.PrdInventoryMarker)),
            ("TREE_SHEET_PROVISION_ADJUSTMENT:", nameof(TreeJournalValues.PrdProvisionMarker)),
            ("__PC_TREE_SHEET_PREVIEW__", nameof(TreeJournalValues.PrdPreviewMarker)),
        };

        private sealed class VoucherSaveResult
        {
            public bool Cancelled { get; set; }
            public bool HandledCompletely { get; set; }
            public bool CommittedSplit { get; set; }
            public DateTime SummaryDate { get; set; }
        }

        private async Task<VoucherSaveResult> SaveVoucherAsync(List<TreeJournalNode> affectedNodes, List<TreeJournalNode> tempNodes, int fyId, DateTime currentSelectedDate, int selectedCurrId, decimal exchangeRate, bool foreignEntry, bool saveAsDraft, bool printAfterSave)
        {
            HideNotice();
            try
            {
                var sourceRows = affectedNodes.Select(node => new
                {
                    Id = node.SngId,
                    Account = node.SngNo + " — " + node.VchrTitle,
                    Debit = node.Debit,
                    Credit = node.Credit,
                    Notes = TreeSheetJournalService.NormalizeNoteForPersistence(node.Notes),
                    CostCenterId = node.CostCenterId
                }).ToList();

                string baseNotes = _txtNotes.Text.Trim();
                if (baseNotes.Length == 0)
                {
                    baseNotes = "قيد يومية بالشجرة";
                }

                var periodMarkersInEntry = new List<string>();
                foreach (var (marker, _) in PeriodicEngineMarkers)
                {
                    if (sourceRows.Any(r => r.Notes.Contains(marker)))
                    {
                        periodMarkersInEntry.Add(marker);
                    }
                }
                if (periodMarkersInEntry.Count > 1)
                {
                    ShowError(
                        $@"⛔ لا يمكن ترحيل أكثر من أداة تسوية فترية في قيد واحد (الموجود حالياً: {periodMarkersInEntry.Count} معرفات).

﻿يرجى تصفية القيد من التسويات الداخلية المخالطة قبل المعالجة.".Replace("\r\r\n", "\r\n"));
                    return new VoucherSaveResult { Cancelled = true, HandledCompletely = true, CommittedSplit = false };
                }
                bool hasPeriodicMarker = periodMarkersInEntry.Count > 0;
                DateTime summaryDate = currentSelectedDate;

                if (hasPeriodicMarker)
                {
                    var splitResult = await RalveDor.AppClasses.TreeSheetPeriodicJournalService.SaveRegAsync(
                        fyId, currentSelectedDate, baseNotes, sourceRows, selectedCurrId, exchangeRate, _isEditMode, saveAsDraft
                    ).ConfigureAwait(true);

                    if (!splitResult.Success)
                    {
                        string errMsg = tempNodes != null && tempNodes.Count > 0 && string.Equals(tempNodes[0].tblSrc, "_ManualRegSearchDraft", StringComparison.OrdinalIgnoreCase)
                            ? "⛔ خطأ استثنائي في حفظ المحدد في سجل البحث."
                            : "⛔ خطأ استثنائي أثناء معالجة قيود التسويات الفترية وفصلها، لم يتم ترحيل أي قيد فعلي للحفظ.";
                        ShowError(errMsg);
                        return new VoucherSaveResult { Cancelled = true, HandledCompletely = true, CommittedSplit = false };
                    }

                    if (string.Equals(tempNodes[0].tblSrc, "_ManualRegSearchDraft", StringComparison.OrdinalIgnoreCase))
                    {
                        _xRegs.SaveManualReg(_isEditMode);
                        _allNodes = tempNodes.ToList();
                        RefreshVisibleNodes(); _tracker.MarkDirty();
                        ShowNotice("✓ تم حفظ القيد المحدد في سجل البحث بنجاح وتثبيته دون فصل تسوياته الداخلية.", MessageKind.Success);
                        return new VoucherSaveResult { Cancelled = false, HandledCompletely = true, CommittedSplit = false };
                    }

                    bool hasRegular = sourceRows.Any(r =>
                        !r.Notes.Contains($@"__PC_TREE_SHEET_PREVIEW__")
                        && !r.Notes.Contains(periodMarkersInEntry[0]));
                    bool hasActivePeriodic = splitResult.PersistedIds != null && splitResult.PersistedIds.Count > 0;

                    if (!hasRegular && hasActivePeriodic)
                    {
                        HideNotice();
                        _xRegs.SaveManualReg(_isEditMode);
                        return new VoucherSaveResult
                        {
                            Cancelled = false,
                            HandledCompletely = true,
                            CommittedSplit = true,
                            SummaryDate = summaryDate
                        };
                    }
                    return new VoucherSaveResult
                    {
                        Cancelled = false,
                        HandledCompletely = false,
                        CommittedSplit = false,
                        SummaryDate = summaryDate
                    };
                }
                else
                {
                    await TreeSheetJournalService.SaveRegAsync(fyId, currentSelectedDate, baseNotes, sourceRows, selectedCurrId, exchangeRate, _isEditMode, saveAsDraft).ConfigureAwait(true);
                    if (string.Equals(tempNodes[0].tblSrc, "_ManualRegSearchDraft", StringComparison.OrdinalIgnoreCase))
                    {
                        _xRegs.SaveManualReg(_isEditMode);
                        _allNodes = tempNodes.ToList();
                        RefreshVisibleNodes(); _tracker.MarkDirty();
                        ShowNotice("✓ تم حفظ القيد المحدد في سجل البحث بنجاح وتثبيته دون فصل تسوياته الداخلية.", MessageKind.Success);
                        return new VoucherSaveResult { Cancelled = false, HandledCompletely = true, CommittedSplit = false };
                    }
                    HideNotice();
                    _xRegs.SaveManualReg(_isEditMode);
                    return new VoucherSaveResult { Cancelled = false, HandledCompletely = true, CommittedSplit = false, SummaryDate = summaryDate };
                }
            }
            catch (Exception ex)
            {
                ShowError("⛔ صار خطأ في حفظ القيد: " + ex.Message);
                return new VoucherSaveResult { Cancelled = true, HandledCompletely = true, CommittedSplit = false };
            }
        }
        private void ApplyBalances(Dictionary<int, decimal> expectedMap)
        {
            var byId = _allNodes.Where(x => !x.IsSupportFolder).ToDictionary(x => x.SngId);
            foreach (var kv in expectedMap)
            {
                if (!byId.TryGetValue(kv.Key, out var node)) continue;
                if (string.Equals(node.AccountType, "منطقي", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(node.AccountType, "نظامي", StringComparison.OrdinalIgnoreCase))
                    continue;
                decimal manualNet = node.Debit - node.Credit - kv.Value;
                decimal adjustmentDebit = manualNet > 0.0005m ? manualNet : 0m;
                decimal adjustmentCredit = manualNet < -0.0005m ? -manualNet : 0m;
                node.AssignAmountsSilently(adjustmentDebit, adjustmentCredit, node.Notes, node.CostCenterId);
            }
            TreeSheetJournalService.RecomputeAllRollups(_allNodes);
            RefreshVisibleNodes();
        }

        private void OnNoticeDismissClick(object sender, RoutedEventArgs e) => HideNotice();

        private void OnNoticeTimerTick(object sender, EventArgs e)
        {
            _noticeAutoHideTimer.Stop();
            HideNotice();
        }

        private void OpenDropDownOnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox cb && !_isReadOnlyMode)
            {
                cb.DropDownClosed -= CommitGridEdit;
                cb.DropDownClosed += CommitGridEdit;
                cb.Focus();
                cb.IsDropDownOpen = true;
            }
        }

        private void OnNodeChanged(TreeJournalNode n) => RefreshVisibleNodes();
        private void ShowNodeWarning(TreeJournalNode n, string reason) => ShowNotice(reason, MessageKind.Warning);
        private void ShowNodeNotice(TreeJournalNode n, string reason, bool isHeader) => ShowNotice(reason, isHeader ? MessageKind.Error : MessageKind.Warning);
        private void ShowNodeWarningText(TreeJournalNode n, string reason) => ShowNotice(reason, MessageKind.Warning);
        private void ShowNodeNoticeText(TreeJournalNode n, string reason, bool isHeader) => ShowNotice(reason, isHeader ? MessageKind.Error : MessageKind.Warning);
        private void SaveManual()
        {
            _xRegs.SaveManualReg(_isEditMode);
        }

        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                ConfirmResetIfDirty();
            }
            else if (e.Key == Key.F3 || e.Key == Key.F10)
            {
                e.Handled = true;
                await SaveRegAsync(false, false).ConfigureAwait(true);
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                await SaveRegAsync(true, false).ConfigureAwait(true);
            }
            else if (e.Key == Key.F4)
            {
                e.Handled = true;
                _chkAffectedOnly.IsChecked = !_chkAffectedOnly.IsChecked.GetValueOrDefault();
            }
            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                await ReloadAsync().ConfigureAwait(true);
            }
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                _txtSearch.Focus();
                _txtSearch.SelectAll();
            }
            else if (e.Key == Key.Q && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                ShowGuide();
            }
            else if (e.Key == Key.A && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                OpenAttachments();
            }
            else if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (_txtSearch != null && _txtSearch.IsKeyboardFocusWithin && !string.IsNullOrEmpty(_txtSearch.Text))
                {
                    e.Handled = true;
                    _txtSearch.Text = string.Empty;
                }
                else if (!_grid.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    CloseRequested?.Invoke();
                }
            }
            else if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (!(Keyboard.FocusedElement is TextBox) || (Clipboard.ContainsText() && Clipboard.GetText().Contains("Tree Sheet")))
                {
                    e.Handled = true;
                    PasteFromClipboard();
                }
            }
        }
    }
}
