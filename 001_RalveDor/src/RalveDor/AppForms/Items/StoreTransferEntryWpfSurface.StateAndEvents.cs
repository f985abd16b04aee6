/*
 * Partial of the WPF store-transfer entry control that turns the form's state into what the user
 * sees and forwards user events to the document operations. Mode, posting status, busy flag,
 * fiscal-year flag and permission flags feed RefreshControls, which sets buttons, chips, combos
 * and line locks and then calls RefreshInfoBar. Collection changes go through RefreshTotals. Line
 * edits write audit entries only in real edit mode. SuspendUi raises the _suppressUi counter and
 * pauses the dirty tracker, so NoteUserEdit ignores programmatic changes until the returned
 * disposable is released. Helper converters, a per-user print-copies store and small carrier types
 * sit at the end.
 */
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace RalveDor.AppForms.Items
{
	public sealed partial class StoreTransferEntryWpfSurface : UserControl
	{
        #region Documentary fonts and brushes
        private static readonly FontFamily IconFont = new FontFamily(Localization2.UiStrings.ely());
        /// <summary>
        /// Colour triples are grouped into background, foreground and border sets for the red,
        /// amber, green, slate and blue styling used by the status pill, info bar and over-balance
        /// tile.
        /// </summary>
        private static readonly Brush WarnBack = CreateFrozenBrush(255, 241, 242);
        private static readonly Brush WarnFore = CreateFrozenBrush(153, 27, 27);
        private static readonly Brush WarnBorder = CreateFrozenBrush(254, 205, 211);
        private static readonly Brush AmberBack = CreateFrozenBrush(254, 243, 199);
        private static readonly Brush AmberFore = CreateFrozenBrush(146, 64, 14);
        private static readonly Brush AmberBorder = CreateFrozenBrush(253, 230, 138);
        private static readonly Brush GreenBack = CreateFrozenBrush(220, 252, 231);
        private static readonly Brush GreenFore = CreateFrozenBrush(22, 101, 52);
        private static readonly Brush GreenBorder = CreateFrozenBrush(187, 247, 208);
        private static readonly Brush SlateBack = CreateFrozenBrush(241, 245, 249);
        private static readonly Brush SlateFore = CreateFrozenBrush(71, 85, 105);
        private static readonly Brush BlueBack = CreateFrozenBrush(239, 246, 255);
        private static readonly Brush BlueBorder = CreateFrozenBrush(191, 219, 254);
        private static readonly Brush SelectedCellBack = CreateFrozenBrush(232, 240, 254);
        private static readonly Brush AltRowBack = CreateFrozenBrush(250, 251, 254);
        private static readonly Brush EditorBorder = CreateFrozenBrush(214, 222, 233);
        private static readonly string[] KindGlyphs =
        {
            Localization2.UiStrings.ecU(), Localization2.UiStrings.fTy(), Localization2.UiStrings.fuc(),
            Localization2.UiStrings.eFe(), Localization2.UiStrings.fuD(), Localization2.UiStrings.fud()
        };
        private const decimal MaxQty = 1000000m;
        private const decimal MaxCost = 100000000m;
        #endregion

        #region Audit trail
        /// <summary>
        /// Does nothing outside real edit mode. Both values pass through the same audit formatter,
        /// and the formatted texts are compared, so a change that formats identically writes no
        /// entry.
        /// </summary>
        private void LogLineFieldChange(StoreTransferEntryLine line, string field, object oldValue, object newValue)
        {
            if (!IsRealEditMode || line == null)
                return;
            string oldText = StoreTransferEntryRules.FormatAuditValue(field, oldValue);
            string newText = StoreTransferEntryRules.FormatAuditValue(field, newValue);
            if (oldText == newText)
                return;
            // Entry text is the audit field name, a separator, the old text, a second separator
            // and the new text. The line summary is appended only when it is not blank.
            string details = StoreTransferEntryRules.AuditFieldName(field) + Localization2.UiStrings.KC() + oldText + Localization2.UiStrings.LO() + newText;
            string summary = StoreTransferEntryRules.BuildLineSummary(line);
            if (!string.IsNullOrWhiteSpace(summary))
                details = details + Localization2.UiStrings.LB() + summary;
            QueueAuditEntry(Localization2.UiStrings.cGU(), details, null);
        }

        /// <summary>
        /// Writes an entry only in real edit mode and only when the line yields a non-blank
        /// summary, so a line with nothing to summarise leaves no trace.
        /// </summary>
        private void LogLineAdded(StoreTransferEntryLine line)
        {
            if (!IsRealEditMode || line == null)
                return;
            string summary = StoreTransferEntryRules.BuildLineSummary(line);
            if (!string.IsNullOrWhiteSpace(summary))
                QueueAuditEntry(Localization2.UiStrings.cGT(), summary, null);
        }

        /// <summary>
        /// Same guards as LogLineAdded: real edit mode and a non-blank summary.
        /// </summary>
        private void LogLineRemoved(StoreTransferEntryLine line)
        {
            if (!IsRealEditMode || line == null)
                return;
            string summary = StoreTransferEntryRules.BuildLineSummary(line);
            if (!string.IsNullOrWhiteSpace(summary))
                QueueAuditEntry(Localization2.UiStrings.cGV(), summary, null);
        }

        /// <summary>
        /// Values set while a SuspendUi scope is open leave _suppressUi above zero, so loading data
        /// does not mark the document dirty.
        /// </summary>
        private void NoteUserEdit()
        {
            if (_suppressUi > 0)
                return;
            _tracker.MarkDirty();
        }
        #endregion

        #region State refresh
        /// <summary>
        /// Null text becomes empty. The refresh that follows applies the busy flag to every
        /// control.
        /// </summary>
        private void SetBusy(bool busy, string text)
        {
            _busy = busy;
            _busyText.Text = text ?? string.Empty;
            RefreshControls();
        }

        /// <summary>
        /// Returns early until the save button and line collection exist, so it is safe to call
        /// during construction.
        /// </summary>
        private void RefreshControls()
        {
            if (_btnSave == null || _lines == null)
                return;
            bool locked = IsDocumentLocked;
            // Status 1 in edit mode counts as posted. It blocks posting again and selects the
            // green status and info styling.
            bool posted = _isEditMode && _status == 1;
            bool idle = !_busy;
            bool editable = idle && !locked;

            // A saved transfer shows its number left-to-right. Otherwise a right-to-left
            // placeholder is shown, and which one depends on whether a pending transfer id is set.
            if (_isEditMode && !string.IsNullOrWhiteSpace(_transferNo))
            {
                _numberText.Text = _transferNo;
                _numberText.FlowDirection = FlowDirection.LeftToRight;
            }
            else
            {
                _numberText.Text = _pendingTransferId > 0 ? Localization2.UiStrings.ue() : Localization2.UiStrings.HZ();
                _numberText.FlowDirection = FlowDirection.RightToLeft;
            }

            // Status pill precedence: new document, then posted, then closed fiscal year, then the
            // dirty or clean state of an unposted document. A new document shows the dirty text
            // only when it also has at least one line.
            if (!_isEditMode)
                SetStatus(_tracker.IsDirty && _lines.Count > 0 ? Localization2.UiStrings.fUt() : Localization2.UiStrings.EhX(), SlateBack, SlateFore, FormKit.LineBrush());
            else if (posted)
                SetStatus(Localization2.UiStrings.Oa(), GreenBack, GreenFore, GreenBorder);
            else if (_fiscalYearClosed)
                SetStatus(Localization2.UiStrings.fUU(), AmberBack, AmberFore, AmberBorder);
            else
                SetStatus(_tracker.IsDirty ? Localization2.UiStrings.fUu() : Localization2.UiStrings.BZw(), AmberBack, AmberFore, AmberBorder);

            SetButtonText(_btnSave, _isEditMode ? Localization2.UiStrings.fUV() : Localization2.UiStrings.BgF());
            _btnNew.IsEnabled = idle;
            // Save is blocked by busy, missing permission or document lock. Post ignores the lock
            // but is blocked once posted or when the fiscal year is closed.
            _btnSave.IsEnabled = idle && _canSave && !locked;
            _btnPost.IsEnabled = idle && _canPost && !posted && !_fiscalYearClosed;
            _btnPrint.IsEnabled = idle && _canPrint;
            _btnPrintSettings.IsEnabled = idle && _canPrint;
            _btnPdf.IsEnabled = idle && _canExport;
            _btnPick.IsEnabled = editable;
            _txtSearch.IsEnabled = editable;

            ToolTipService.SetShowOnDisabled(_btnSave, true);
            ToolTipService.SetShowOnDisabled(_btnPost, true);
            ToolTipService.SetShowOnDisabled(_btnPrint, true);
            ToolTipService.SetShowOnDisabled(_btnPrintSettings, true);
            ToolTipService.SetShowOnDisabled(_btnPdf, true);
            // Tooltip precedence matches the enable rules, so a disabled button explains the first
            // condition that disabled it. ShowOnDisabled above makes the tooltip visible at all.
            _btnSave.ToolTip = !_canSave ? Localization2.UiStrings.fUW() : locked ? GetSaveTooltipText() : Localization2.UiStrings.fUv();
            _btnPost.ToolTip = !_canPost ? Localization2.UiStrings.fUx() : posted ? Localization2.UiStrings.fUX() : _fiscalYearClosed ? Localization2.UiStrings.fUw() : Localization2.UiStrings.fta();
            _btnPrint.ToolTip = _canPrint ? Localization2.UiStrings.fUy() : Localization2.UiStrings.fUY();
            _btnPrintSettings.ToolTip = _canPrint ? Localization2.UiStrings.fUZ() : Localization2.UiStrings.fUY();
            _btnPdf.ToolTip = _canExport ? Localization2.UiStrings.ftb() : Localization2.UiStrings.fUz();

            for (int index = 0; index < _kindChips.Length; index++)
            {
                RadioButton chip = _kindChips[index];
                // In edit mode only the chip of the current kind stays enabled, because a saved
                // document's kind cannot change here. The other chips get an explanatory tooltip.
                chip.IsEnabled = editable && (!_isEditMode || index == _kind);
                ToolTipService.SetShowOnDisabled(chip, true);
                chip.ToolTip = _isEditMode && index != _kind ? Localization2.UiStrings.fuA() : null;
            }

            _cmbSource.IsEnabled = editable;
            // The destination combo is editable only for kind 0.
            _cmbDest.IsEnabled = editable && _kind == 0;
            if (_cmbCenter != null)
                _cmbCenter.IsEnabled = editable;
            _dtDate.IsEnabled = editable;
            _txtTime.IsReadOnly = !editable;
            _txtNotes.IsReadOnly = !editable;

            // Lines lock while busy as well as when the document is locked. Cost locking follows
            // only the edit-cost permission, independent of busy or lock.
            bool linesLocked = locked || _busy;
            foreach (StoreTransferEntryLine line in _lines)
            {
                line.IsLocked = linesLocked;
                line.IsCostLocked = !_canEditCost;
            }

            _busyPanel.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            Cursor = _busy ? Cursors.Wait : null;
            RefreshInfoBar();
        }

        /// <summary>
        /// One message is shown at a time. A last issue wins over the posted notice, which wins
        /// over the closed-fiscal-year warning. With none of these the bar collapses.
        /// </summary>
        private void RefreshInfoBar()
        {
            if (_infoBar == null)
                return;
            string message = null;
            MessageSeverity severity = MessageSeverity.Info;
            if (!string.IsNullOrWhiteSpace(_lastIssue))
            {
                message = _lastIssue;
                severity = MessageSeverity.Warning;
            }
            else if (_isEditMode && _status == 1)
            {
                // The posted notice varies only when the document uses posted cost and the user
                // may view cost. Otherwise it uses the generic posted text.
                message = _usesPostedCost && _canViewCost ? Localization2.UiStrings.fuB() : Localization2.UiStrings.fua();
                severity = MessageSeverity.Success;
            }
            else if (_fiscalYearClosed)
            {
                message = Localization2.UiStrings.fub();
                severity = MessageSeverity.Warning;
            }

            if (message == null)
            {
                _infoBar.Visibility = Visibility.Collapsed;
                return;
            }

            _infoText.Text = message;
            if (severity == MessageSeverity.Warning)
            {
                _infoBar.Background = AmberBack;
                _infoBar.BorderBrush = AmberBorder;
                _infoGlyph.Text = Localization2.UiStrings.uJ();
                _infoGlyph.Foreground = AmberFore;
            }
            else if (severity == MessageSeverity.Success)
            {
                _infoBar.Background = GreenBack;
                _infoBar.BorderBrush = GreenBorder;
                _infoGlyph.Text = Localization2.UiStrings.egP();
                _infoGlyph.Foreground = GreenFore;
            }
            else
            {
                _infoBar.Background = BlueBack;
                _infoBar.BorderBrush = BlueBorder;
                _infoGlyph.Text = Localization2.UiStrings.elz();
                _infoGlyph.Foreground = FormKit.PrimaryBrush();
            }
            _infoBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Recomputes everything from scratch on each call. Example: lines (qty 2, cost 10) and
        /// (qty 3, cost 5) give total qty 5 and total cost 2×10 + 3×5 = 35.
        /// </summary>
        private void RefreshTotals()
        {
            if (_statLines == null)
                return;
            int lineCount = _lines.Count;
            decimal totalQty = 0m;
            decimal totalCost = 0m;
            int overCount = 0;
            foreach (StoreTransferEntryLine line in _lines)
            {
                totalQty += line.Qty;
                totalCost += line.Qty * line.Cost;
                if (line.IsOverBalance)
                    overCount++;
            }
            // Both measure columns appear only when at least one line is a measure line and hide
            // again when the last such line is removed.
            bool hasMeasure = _lines.Any(line => line.IsMeasure);
            if (_colMeasure != null)
                _colMeasure.Visibility = hasMeasure ? Visibility.Visible : Visibility.Collapsed;
            if (_colMeasureText != null)
                _colMeasureText.Visibility = hasMeasure ? Visibility.Visible : Visibility.Collapsed;

            // Counts and quantity use the invariant culture, so digits and separators do not
            // follow the user's regional settings.
            _statLines.Text = lineCount.ToString(Localization2.UiStrings.FX(), CultureInfo.InvariantCulture);
            _statQty.Text = totalQty.ToString(Localization2.UiStrings.ecA(), CultureInfo.InvariantCulture);
            _statCost.Text = MelroliaMoneyPrint.FormatBase(totalCost);
            _statOver.Text = overCount.ToString(Localization2.UiStrings.FX(), CultureInfo.InvariantCulture);
            // The over-balance tile turns red only when at least one line exceeds its balance.
            // Otherwise it reverts to the neutral text and line brushes.
            _statOver.Foreground = overCount > 0 ? WarnFore : FormKit.TextBrush();
            _overTile.Background = overCount > 0 ? WarnBack : Brushes.White;
            _overTile.BorderBrush = overCount > 0 ? WarnBorder : FormKit.LineBrush();
            _emptyState.Visibility = lineCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetStatus(string text, Brush background, Brush foreground, Brush border)
        {
            _statusText.Text = text;
            _statusText.Foreground = foreground;
            _statusPill.Background = background;
            _statusPill.BorderBrush = border;
        }

        /// <summary>
        /// Expects the button content to be a StackPanel whose second child is the label TextBlock.
        /// Any other layout leaves the button unchanged.
        /// </summary>
        private static void SetButtonText(Button button, string text)
        {
            StackPanel panel = button.Content as StackPanel;
            if (panel != null && panel.Children.Count > 1)
            {
                TextBlock label = panel.Children[1] as TextBlock;
                if (label != null)
                    label.Text = text;
            }
        }

        /// <summary>
        /// Outside posted edit mode it returns the generic locked text. For a posted document it
        /// reuses the plain posted message shown in the info bar.
        /// </summary>
        private string GetSaveTooltipText()
        {
            if (!_isEditMode || _status != 1)
                return Localization2.UiStrings.fuC();
            return Localization2.UiStrings.fua();
        }
        #endregion

        #region Combo helpers
        /// <summary>
        /// Returns 0 for a null combo, no selection or an item that is not an AccountPickerOption,
        /// so 0 means nothing selected.
        /// </summary>
        private static int GetSelectedId(ComboBox combo)
        {
            AccountPickerOption option = combo == null ? null : combo.SelectedItem as AccountPickerOption;
            if (option != null)
                return option.Id;
            return 0;
        }

        private static string GetSelectedName(ComboBox combo)
        {
            AccountPickerOption option = combo == null ? null : combo.SelectedItem as AccountPickerOption;
            if (option == null)
                return string.Empty;
            return option.Name ?? string.Empty;
        }

        /// <summary>
        /// Ids of zero or less clear the selection. Otherwise the value is assigned and then
        /// checked, so an id with no matching option leaves the combo empty rather than on a stale
        /// item.
        /// </summary>
        private static void SelectById(ComboBox combo, int id)
        {
            if (id <= 0)
            {
                combo.SelectedIndex = -1;
                return;
            }
            combo.SelectedValue = id;
            if (GetSelectedId(combo) != id)
                combo.SelectedIndex = -1;
        }
        #endregion

        #region Messages
        private bool ConfirmPrompt(string message, string title)
        {
            return MelroliaDialogs.Confirm(_host, title, message, Localization2.UiStrings.aj(), Localization2.UiStrings.aK(), false, false);
        }

        /// <summary>
        /// Differs from ConfirmPrompt in its caller-supplied confirm text, a different cancel text
        /// and the last flag passed to the dialog.
        /// </summary>
        private bool ConfirmCustom(string message, string title, string confirmText)
        {
            return MelroliaDialogs.Confirm(_host, title, message, confirmText, Localization2.UiStrings.fLN(), false, true);
        }

        private void ShowWarning(string text)
        {
            ShowToast(text, MessageSeverity.Warning);
        }

        private void ShowSuccess(string text)
        {
            ShowToast(text, MessageSeverity.Success);
        }

        private void ShowInfo(string text)
        {
            ShowToast(text, MessageSeverity.Info);
        }

        /// <summary>
        /// Blank text shows nothing. The toast itself only tells success from non-success, so the
        /// info style is made by repainting its root with the primary brush after showing.
        /// </summary>
        private void ShowToast(string text, MessageSeverity severity)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            _toast.Show(text, severity == MessageSeverity.Success);
            if (severity == MessageSeverity.Info)
                _toast.Root.Background = FormKit.PrimaryBrush();
        }

        /// <summary>
        /// Logs first under the inventory category, then shows the error dialog. A default detail
        /// text is used when none is given.
        /// </summary>
        private void ReportError(Exception ex, string operation, string message, string detail = null)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, operation, Localization2.UiStrings.afU(), null, message, null, null, null, MelroliaErrorSeverity.Error);
            MelroliaDialogs.ErrorFromException(_host, Localization2.UiStrings.fTx(), message, detail ?? Localization2.UiStrings.fGZ(), ex);
        }
        #endregion

        /// <summary>
        /// Nestable. Each call increments _suppressUi and suspends the tracker, and disposing the
        /// result runs ResumeUi through the context. Use it in a using block so a thrown exception
        /// still resumes.
        /// </summary>
        private IDisposable SuspendUi()
        {
            var context = new SuspendContext { Owner = this };
            _suppressUi++;
            context.suspended = _tracker.Suspend();
            return new ActionDisposable(context.ResumeUi);
        }

        #region Events
        /// <summary>
        /// Any add, remove, replace or reset of the line collection recomputes the totals and
        /// measure-column visibility.
        /// </summary>
        private void OnLinesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshTotals();
        }

        private void OnBusyChanged(bool busy)
        {
            RefreshControls();
        }

        private void OnNewClicked(object sender, RoutedEventArgs e)
        {
            ConfirmAndReset();
        }

        private void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            SaveDocument();
        }

        private void OnPostClicked(object sender, RoutedEventArgs e)
        {
            PostTransfer();
        }

        private void OnPrintClicked(object sender, RoutedEventArgs e)
        {
            PrintDocument();
        }

        private void OnPrintSettingsClicked(object sender, RoutedEventArgs e)
        {
            ShowPrintSettings();
        }

        private void OnPdfClicked(object sender, RoutedEventArgs e)
        {
            ExportStoreDocument();
        }

        /// <summary>
        /// When hosted, the host toggles its help panel. Without a host a standalone guide window
        /// opens for this screen's key.
        /// </summary>
        private void ShowScreenGuide()
        {
            if (_host != null)
            {
                _host.ToggleHelp();
                return;
            }
            MelroliaScreenGuideWindow.ShowForKey(Localization2.UiStrings.afU(), this, null, null, null, null, null, null);
        }

        /// <summary>
        /// Changing the source store reloads available quantities.
        /// </summary>
        private void OnSourceSelected(object sender, SelectionChangedEventArgs e)
        {
            LoadAvailableQuantitiesAsync();
        }

        private void OnDestSelected(object sender, SelectionChangedEventArgs e)
        {
            SaveLastDestination();
        }

        private void OnCenterSelected(object sender, SelectionChangedEventArgs e)
        {
            ReservedHook();
        }

        private void OnNotesTextChanged(object sender, TextChangedEventArgs e)
        {
            ReservedHook();
        }

        private void OnTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            ReservedHook();
        }

        private void OnKindChipChecked(object sender, RoutedEventArgs e)
        {
            // Each chip's Tag must hold a boxed int kind index; any other Tag makes the cast
            // throw.
            ChangeKind((int)((RadioButton)sender).Tag);
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSearchPlaceholder();
        }

        /// <summary>
        /// Focus and blur swap the search border brush, and both refresh the placeholder together
        /// with text changes.
        /// </summary>
        private void OnSearchFocused(object sender, KeyboardFocusChangedEventArgs e)
        {
            _searchHost.BorderBrush = FormKit.PrimaryBrush();
            UpdateSearchPlaceholder();
        }

        private void OnSearchBlurred(object sender, KeyboardFocusChangedEventArgs e)
        {
            _searchHost.BorderBrush = FormKit.LineBrush();
            UpdateSearchPlaceholder();
        }

        private void OnAddLineClicked(object sender, RoutedEventArgs e)
        {
            AddItemFromSearchAsync(null, null);
        }
        #endregion

        /// <summary>
        /// Focuses only an enabled search box. Setting keyboard focus as well places the caret for
        /// typing.
        /// </summary>
        private void FocusSearchNow()
        {
            if (_txtSearch != null && _txtSearch.IsEnabled)
            {
                _txtSearch.Focus();
                Keyboard.Focus(_txtSearch);
            }
        }

        private DataTable SearchItems(string text, int storeId, int kind)
        {
            return _service.SearchItems(text, storeId, kind);
        }

        private bool ReadCanViewCost()
        {
            return _canViewCost;
        }

        /// <summary>
        /// One-way formatter for grid cells. Null gives empty text. Values that cannot convert to
        /// decimal are shown as their invariant string instead of raising. One special parameter
        /// skips number formatting, another maps to the base money column format, and a blank
        /// parameter falls back to a default format.
        /// </summary>
        private sealed class DecimalFormatConverter : System.Windows.Data.IValueConverter
        {
            public static readonly DecimalFormatConverter Instance = new DecimalFormatConverter();

            public object Convert(
                object value,
                System.Type targetType,
                object parameter,
                System.Globalization.CultureInfo culture)
            {
                if (value == null)
                    return string.Empty;

                var format = parameter as string;
                if (format == Localization2.UiStrings.EUF())
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);

                decimal number;
                try
                {
                    number = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                }
                catch (System.FormatException)
                {
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                catch (System.InvalidCastException)
                {
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);
                }

                if (format == Localization2.UiStrings.ftt())
                    format = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;

                return number.ToString(string.IsNullOrWhiteSpace(format) ? Localization2.UiStrings.adw() : format,
                    CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Edits never flow back through this converter.
            /// </summary>
            public object ConvertBack(
                object value,
                System.Type targetType,
                object parameter,
                System.Globalization.CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }
        }

        private sealed class InverseBoolConverter : System.Windows.Data.IValueConverter
        {
            public static readonly InverseBoolConverter Instance = new InverseBoolConverter();

            public object Convert(
                object value,
                System.Type targetType,
                object parameter,
                System.Globalization.CultureInfo culture)
            {
                // Anything that is not a bool, null included, converts to true. Only a real true
                // converts to false.
                return !(value is bool) || !(bool)value;
            }

            public object ConvertBack(
                object value,
                System.Type targetType,
                object parameter,
                System.Globalization.CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }
        }

        #region Persisted print preferences
        /// <summary>
        /// Stores positive copy counts per user under separate user and device prefixes. Every
        /// failure is logged as non-critical and treated as no preference (0).
        /// </summary>
        private static class PrintPreferenceStore
        {
            /// <summary>
            /// The key combines a fixed lead, the prefix, a separator and the user id. A missing or
            /// non-positive user id gives null, which disables both reading and writing.
            /// </summary>
            private static string BuildPreferenceKey(string prefix)
            {
                int userId = 0;
                try { userId = global::App.AppSettings2.Default.CurrentUserID; } catch (System.Exception ex) { RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, global::Messages.MessageTexts.bb(), RalveDor.Models.DaqiqErrorCategory.Ui, null, null, RalveDor.Models.DaqiqErrorSeverity.Info); }
                return userId <= 0 ? null : global::Messages.MessageTexts.bC() + prefix + Localization2.UiStrings.cpY() + userId.ToString(CultureInfo.InvariantCulture);
            }

            private static int ReadPreferenceCopies(string prefix)
            {
                string key = BuildPreferenceKey(prefix);
                if (key == null)
                    return 0;
                try
                {
                    string raw = RalveDor.Classes.UserDocumentPrintPreferenceStore.Get(key, Localization2.UiStrings.EmptyValueText());
                    int value;
                    // Unparsable, zero or negative stored values all read as 0, so callers treat 0
                    // as unset.
                    return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0 ? value : 0;
                }
                catch (System.Exception ex) { RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, global::Messages.MessageTexts.bc(), RalveDor.Models.DaqiqErrorCategory.Ui, null, null, RalveDor.Models.DaqiqErrorSeverity.Info); return 0; }
            }

            private static void WritePreferenceCopies(string prefix, int value)
            {
                string key = BuildPreferenceKey(prefix);
                // Zero or negative counts are never written, so a stored preference can only be
                // replaced by another positive value.
                if (value <= 0 || key == null)
                    return;
                try { RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(key, value.ToString(CultureInfo.InvariantCulture)); }
                catch (System.Exception ex) { RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, global::Messages.MessageTexts.bD(), RalveDor.Models.DaqiqErrorCategory.Ui, null, null, RalveDor.Models.DaqiqErrorSeverity.Info); }
            }

            public static int GetUserCopies() { return ReadPreferenceCopies(Localization2.UiStrings.CRb()); }
            public static int GetDeviceCopies() { return ReadPreferenceCopies(global::Messages.MessageTexts.bd()); }
            public static void SetUserCopies(int value) { WritePreferenceCopies(Localization2.UiStrings.CRb(), value); }
            public static void SetDeviceCopies(int value) { WritePreferenceCopies(global::Messages.MessageTexts.bd(), value); }
        }
        #endregion

        /// <summary>
        /// Carries a picking outcome in one object: picks paired with a decimal, lookup tables
        /// keyed by int, and refusal texts.
        /// </summary>
        private sealed class ItemPickResult
        {
            public List<KeyValuePair<FrmItemPicker.PickedItem, decimal>> Picks;
            public Dictionary<int, MeasureItemInfo> Measures;
            public Dictionary<int, decimal> Balances;
            public Dictionary<int, decimal> Factors;
            public Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> Units;
            public List<string> Refusals;
        }

        private sealed class ActionDisposable : IDisposable
        {
            private Action _onDispose;

            public ActionDisposable(Action onDispose)
            {
                _onDispose = onDispose;
            }

            /// <summary>
            /// The action is cleared before it runs, so disposing twice resumes only once.
            /// </summary>
            public void Dispose()
            {
                Action onDispose = _onDispose;
                _onDispose = null;
                if (onDispose != null)
                    onDispose();
            }
        }
    }
}
