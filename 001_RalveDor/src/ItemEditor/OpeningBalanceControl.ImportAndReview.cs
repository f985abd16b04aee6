/*
 * Handles the spreadsheet and clipboard side of the opening-balance editor, along with the checks
 * and text used before committing. Template export writes the loaded rows to a user-chosen file
 * through OpeningBalanceExcelService. Import and clipboard paste both parse input against the same
 * _rows table and pass their matches through ApplyPasteResult, which writes the amount columns and
 * refreshes the filter, totals and display. Most row-changing actions first return early when
 * _busy is set or the state is not editable, then call CommitPendingEdits so an edit still open in
 * the grid reaches the table before it is read. The validation, totals, input-building and summary
 * helpers read that same table to prepare the review and commit step, and CanClose guards closing
 * against unsaved work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace ItemEditor
{
    using Messages = ItemEditor.OpeningBalanceMessages;
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        /// <summary>
        /// Writes the currently loaded rows to a spreadsheet template chosen by the user, then
        /// offers to open the file. It needs loaded rows, a loaded fiscal year and
        /// CanExportTemplate to be true.
        /// </summary>
        private void ExportTemplate()
        {
            // The loaded year must be present because its Name and EndDate feed the file name and
            // the template options below.
            if (_rows == null || _rows.Rows.Count == 0 || _loadedYear == null)
            {
                ShowNotice("حمّل الأرصدة أولاً قبل استخراج النموذج.", StatusKind.Warning);
                return;
            }

            if (!CanExportTemplate)
            {
                ShowNotice("نموذج Excel متاح فقط في وضع التحرير (حتى إدخال الأرصدة).", StatusKind.Error);
                return;
            }

            // Commits any in-progress grid edit so the exported rows include it. If the commit
            // fails, the export is abandoned silently.
            if (!CommitPendingEdits()) return;

            try
            {
                // An empty or whitespace company setting falls back to a fixed label, so the
                // template header is never blank.
                var company = (AppSettings2.Default.ComName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(company))
                    company = Messages.C1190;
                // Strips every character the file system forbids and turns spaces into
                // underscores. If nothing is left, for example when the name was only invalid
                // characters, a fixed fallback is used instead.
                var companySafe = new string(company.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Replace(' ', '_');
                if (string.IsNullOrWhiteSpace(companySafe))
                    companySafe = Messages.C1465;
                // The year label gets the same stripping and underscore treatment, but there is no
                // fallback when the result comes out empty.
                var fyLabel = new string((_loadedYear.Name ?? Messages.C202).Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Replace(' ', '_');
                // When the hide-main checkbox is ticked, only leaf accounts go into the template.
                // A missing checkbox counts as unticked.
                var hideMain = _hideMain?.IsChecked == true;

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Messages.C1968,
                    Filter = Messages.C1969,
                    DefaultExt = Messages.C2095,
                    FileName = Messages.C1970 + companySafe + Messages.C250 + fyLabel + Messages.C2095
                };
                // Cancelling the dialog, or ending up with an empty path, ends the export without
                // any message.
                if (saveDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(saveDialog.FileName))
                    return;

                var options = new OpeningBalanceTemplateOptions
                {
                    OutputPath = saveDialog.FileName,
                    CompanyName = company,
                    FiscalYearText = _loadedYear.Name,
                    AsOfDate = _asOf.SelectedDate ?? _loadedYear.EndDate,
                    CostCenterText = _centerId > 0 ? _centerName : Messages.C3999,
                    LeafAccountsOnly = hideMain
                };

                // The service returns a count, which is shown in both the confirm prompt and the
                // notice that follows.
                var count = OpeningBalanceExcelService.ExportTemplate(options, _rows);
                var open = DaqiqDialogs.Confirm(
                    this,
                    Messages.C1971,
                    string.Format(Messages.C1972, count),
                    Messages.C1973,
                    Messages.C3860);

                if (open)
                {
                    try
                    {
                        // UseShellExecute lets the shell open the file with whatever program is
                        // registered for that file type.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                    catch
                    {
                        // If the file cannot be opened, the export has still succeeded, so the
                        // path is shown as a success notice rather than an error.
                        ShowNotice(Messages.C1974 + saveDialog.FileName, StatusKind.Success);
                    }
                }
                else
                {
                    ShowNotice(string.Format(Messages.C1975, count), StatusKind.Success);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or writing the file is logged first and then shown to
                // the user in a dialog.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, Messages.C1976, Messages.C244, suggestedFix: Messages.C1977);
                DaqiqDialogs.ErrorFromException(this, Messages.C1978, Messages.C1979, Messages.C1980, ex);
            }
        }

        // ═════════ استيراد Excel ═════════

        private void ImportTemplate()
        {
            // Importing into an already editable table replaces amounts, so it is refused while
            // busy, in a read-only state, or while a grid edit cannot be committed.
            if (_busy) return;
            if (!IsEditableState) { ShowStatusWarning(); return; }
            if (!CommitPendingEdits()) { ShowNotice(Messages.C1981, StatusKind.Warning); return; }

            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Messages.C1982,
                    Filter = Messages.C2096
                };
                if (openDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(openDialog.FileName)) return;

                // Parsing matches the file's account codes against _rows. Nothing is written to
                // the table until ApplyPasteResult runs.
                var result = OpeningBalanceExcelService.ImportTemplateFile(openDialog.FileName, _rows);
                // When nothing matched, the warning shows the most useful detail, in this order:
                // up to 6 unmatched codes if there are any, otherwise up to 5 invalid-amount
                // lines, otherwise a generic message.
                if (result.MatchedLines.Count == 0)
                {
                    var msg = result.UnmatchedCodes.Count > 0
                        ? Messages.C1983 + string.Join(Messages.C1984, result.UnmatchedCodes.Take(6))
                        : result.InvalidAmountLines.Count > 0
                            ? string.Join(NL, result.InvalidAmountLines.Take(5))
                            : Messages.C1985;
                    DaqiqDialogs.Warn(this, Messages.C3484, msg);
                    return;
                }

                // Only the debit column is checked for existing values. If the user confirms,
                // every non-main row is zeroed before the import. If the user declines, unmatched
                // rows keep their old amounts and matched rows are overwritten.
                var hasExisting = _rows.Rows.Cast<DataRow>().Any(r => ToDecimalValue(r[Messages.C1986]) != 0m);
                if (hasExisting && DaqiqDialogs.Confirm(this, Messages.C3860, Messages.C1987, Messages.C3985, Messages.C3857))
                    ClearBalances();

                ApplyPasteResult(result, Messages.C1988);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, Messages.C1989, Messages.C244, suggestedFix: Messages.C1990);
                DaqiqDialogs.ErrorFromException(this, Messages.C1991, Messages.C1992, Messages.C1993, ex);
            }
        }

        /// <summary>
        /// Copies each parsed debit, credit and balance straight into its matched target row, then
        /// refreshes the view and reports the outcome. This is shared by file import and clipboard
        /// paste, and sourceLabel only changes the wording of the notice.
        /// </summary>
        private void ApplyPasteResult(OpeningBalancePasteResult result, string sourceLabel)
        {
            foreach (var match in result.MatchedLines)
            {
                match.TargetRow[Messages.C1986] = match.Debit;
                match.TargetRow[Messages.C1994] = match.Credit;
                match.TargetRow[Messages.C1995] = match.Balance;
            }

            // Filtering, totals and a scheduled refresh run after all rows are written, so each
            // one runs once rather than once per row.
            ApplyRowFilter();
            RecalculateTotals();
            ScheduleRefresh();

            var msg = new StringBuilder();
            msg.Append($"{sourceLabel}: تم لصق {result.MatchedLines.Count} سطر.");
            if (result.SkippedMainWithAmount.Count > 0)
                msg.Append($" استُبعد {result.SkippedMainWithAmount.Count} رئيسي.");
            if (result.UnmatchedCodes.Count > 0)
                msg.Append($" أكواد غير موجودة: {result.UnmatchedCodes.Count} ({string.Join(Messages.C1984, result.UnmatchedCodes.Take(4))}).");
            if (result.InvalidAmountLines.Count > 0)
                msg.Append($" مبالغ غير صالحة: {result.InvalidAmountLines.Count}.");

            // Any skipped main row, unmatched code or invalid amount turns the notice into a
            // warning, even though the matched rows were still applied.
            var warnings = result.SkippedMainWithAmount.Count > 0 || result.UnmatchedCodes.Count > 0 || result.InvalidAmountLines.Count > 0;
            ShowNotice(msg.ToString(), warnings ? StatusKind.Warning : StatusKind.Success);
        }

        /// <summary>
        /// Sets the selected non-main row to whatever single amount makes total debit equal total
        /// credit across every other non-main, non-deleted row.
        /// </summary>
        private void BalanceSelectedRow()
        {
            if (_busy) return;
            if (!IsEditableState) { ShowStatusWarning(); return; }
            if (!CommitPendingEdits()) return;

            // Falls back to the current item when nothing is selected, and refuses when neither
            // exists or when the row has its main flag set.
            var view = _grid.SelectedItem as DataRowView ?? _grid.CurrentItem as DataRowView;
            if (view == null || FormKit.SafeBool(view, Messages.C2097, false))
            {
                ShowNotice(Messages.C3588, StatusKind.Warning);
                return;
            }

            var row = view.Row;
            var debitTotal = 0m;
            var creditTotal = 0m;
            foreach (DataRow r in _rows.Rows)
            {
                if (r.RowState == DataRowState.Deleted || (bool)r[Messages.C2097]) continue;
                // The target row's own amounts are left out, so whatever it held before does not
                // affect the amount it receives.
                if (ReferenceEquals(r, row)) continue;
                // Negative amounts count as zero here, matching how ValidateBalances totals the
                // rows.
                debitTotal += Math.Max(0m, ToDecimalValue(r[Messages.C1986]));
                creditTotal += Math.Max(0m, ToDecimalValue(r[Messages.C1994]));
            }

            // For example, other rows total 1000 in debit and 700 in credit, so tb is 300 and the
            // row receives a credit of 300. If debits totalled 450 and credits 700, tb would be
            // -250 and the row would receive a debit of 250.
            var tb = DaqiqDecimalPrecision.RoundToMoney(debitTotal - creditTotal);
            // If the rounded difference is within half a thousandth, the rows already balance and
            // nothing is changed.
            if (Math.Abs(tb) <= 0.0005m)
            {
                ShowNotice(Messages.C3982, StatusKind.Warning);
                return;
            }

            var debit = tb < 0 ? Math.Abs(tb) : 0m;
            var credit = tb > 0 ? tb : 0m;
            var type = Convert.ToString(row[Messages.C2098], CultureInfo.InvariantCulture);

            row[Messages.C1986] = debit;
            row[Messages.C1994] = credit;
            // The balance column is derived from the account type, so the same debit and credit
            // can give a different signed balance for different types.
            row[Messages.C1995] = OpeningBalanceJournalService.ManualBalanceFromDebitCredit(type, debit, credit);
            RecalculateTotals();
            ScheduleRefresh();

            var name = FormKit.SafeStr(row, Messages.C3002, UiStrings.EmptyValueText());
            ShowNotice(Messages.C1996 + DaqiqMoneyPrint.FormatBase(Math.Abs(tb)) + Messages.C1997 + name + Messages.C1998, StatusKind.Success);
        }

        // ═════════ مسح الأرصدة ═════════

        private void ZeroBalancesInMemory()
        {
            // Clears every amount in memory after confirmation. Nothing is saved here, so the
            // change still needs the normal commit to persist.
            if (_busy) return;
            if (!IsEditableState) { ShowStatusWarning(); return; }
            if (!CommitPendingEdits()) return;

            // Unlike the import check, this one looks at both the debit and the credit columns
            // before deciding there is anything to clear.
            var hasAny = _rows.Rows.Cast<DataRow>().Any(r => ToDecimalValue(r[Messages.C1986]) != 0m || ToDecimalValue(r[Messages.C1994]) != 0m);
            if (!hasAny)
            {
                ShowNotice(Messages.C1999, StatusKind.Warning);
                return;
            }

            if (!DaqiqDialogs.Confirm(this, Messages.C3578,
                Messages.C2000 + NL + Messages.C2001, Messages.C2002, Messages.C2003))
                return;

            ClearBalances();
            ApplyRowFilter();
            RecalculateTotals();
            ScheduleRefresh();
            ShowNotice(Messages.C2004, StatusKind.Success);
        }

        /// <summary>
        /// Zeroes debit, credit and balance on every non-deleted, non-main row. Callers handle the
        /// refresh, since this method does not filter, recalculate or redraw.
        /// </summary>
        private void ClearBalances()
        {
            if (_rows == null) return;
            foreach (DataRow row in _rows.Rows)
            {
                if (row.RowState == DataRowState.Deleted || (bool)row[Messages.C2097]) continue;
                row[Messages.C1986] = 0m;
                row[Messages.C1994] = 0m;
                row[Messages.C1995] = 0m;
            }
        }

        // ═════════ دليل الشاشة ═════════

        private void ShowGuide()
        {
            // The guide's example button is only offered when export would pass its own checks, so
            // pressing it does not immediately hit an export warning.
            var canExport = _rows != null && _loadedYear != null && CanExportTemplate;
            DaqiqScreenGuideWindow.ShowForKey(
                Messages.C244, this,
                bodyText: null,
                segments: null,
                exampleTitle: canExport ? Messages.C2015 : null,
                onExample: canExport ? new Action(ExportTemplate) : null,
                exampleButtonText: null,
                inputMode: null);
        }

        // ═════════ شرائط ═════════

        private static void AddInfoCard(StackPanel host, string title, Color accent, string[] lines)
        {
            var card = FormKit.Card(new Thickness(14, 12, 14, 12), 10, null);
            card.Margin = new Thickness(0, 0, 0, 10);
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(accent),
                Margin = new Thickness(0, 0, 0, 8)
            });
            foreach (var line in lines)
            {
                sp.Children.Add(new TextBlock
                {
                    Text = line,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                    LineHeight = 20
                });
            }
            card.Child = sp;
            host.Children.Add(card);
        }

        private void OnPasteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception that escapes the paste logic is reported through the UI guard
                // instead of reaching the event handler's caller.
                PasteFromClipboard();
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, UiStrings.PasteFailedTitle(), Messages.C244, UiStrings.PasteFailedDetails(), DaqiqErrorCategory.Accounting, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Pastes tab- or text-formatted amounts from the clipboard into matching rows. The
        /// preconditions are checked in order, from read-only state and save permission through to
        /// loaded rows and a successful edit commit.
        /// </summary>
        private void PasteFromClipboard()
        {
            if (_busy) return;
            if (_state != null && _state.IsReadOnly) { ShowStatusWarning(); return; }
            if (!CanSave)
            {
                ShowNotice(Messages.C4026, StatusKind.Error);
                return;
            }
            if (_rows == null || _rows.Rows.Count == 0 || _state == null)
            {
                ShowNotice(Messages.C2029, StatusKind.Warning);
                return;
            }
            if (!CommitPendingEdits())
            {
                ShowNotice(Messages.C4019, StatusKind.Warning);
                return;
            }

            string clip;
            try
            {
                // Clipboard access can throw ExternalException while another process holds the
                // clipboard, so that case becomes an error notice.
                clip = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                ShowNotice(Messages.C2030, StatusKind.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(clip))
            {
                ShowNotice(Messages.C2031, StatusKind.Warning);
                return;
            }

            // Parsing and matching follow the same rules as file import. Unlike import, though,
            // paste never offers to clear existing balances first.
            var result = OpeningBalanceExcelService.ParseClipboardText(clip, _rows);
            if (result.MatchedLines.Count == 0)
            {
                // Shows up to 5 unmatched codes, otherwise up to 3 invalid lines, otherwise a
                // generic reason. These limits are smaller than the ones import uses.
                var detail = result.UnmatchedCodes.Count > 0
                    ? Messages.C2032 + string.Join(Messages.C1984, result.UnmatchedCodes.Take(5))
                    : result.InvalidAmountLines.Count > 0
                        ? string.Join(UiStrings.ArabicWordsSeparator(), result.InvalidAmountLines.Take(3))
                        : Messages.C2033;
                ShowNotice(Messages.C2034 + detail, StatusKind.Warning);
                return;
            }

            ApplyPasteResult(result, Messages.C2035);
        }

        /// <summary>
        /// Decides whether the host form may close. Closing is always allowed for system shutdown
        /// and Task Manager, and refused while an operation is running.
        /// </summary>
        internal bool CanClose(System.Windows.Forms.CloseReason reason)
        {
            if (reason == System.Windows.Forms.CloseReason.WindowsShutDown ||
                reason == System.Windows.Forms.CloseReason.TaskManagerClosing)
                return true;

            if (_busy)
            {
                ShowWarning(Messages.C3466);
                return false;
            }

            if (!CommitPendingEdits())
            {
                // If an edit cannot be committed, the user can choose to discard it. The row edit
                // is then cancelled and closing goes ahead.
                if (!DaqiqDialogs.Confirm(this, Messages.C2036, Messages.C2037 + NL + Messages.C2038, Messages.C2039, Messages.C2040))
                    return false;
                _grid.CancelEdit(DataGridEditingUnit.Row);
                return true;
            }

            if (!HasUnsavedChanges())
                return true;

            // Unsaved changes lead to a three-way prompt that names the loaded fiscal year, which
            // assumes _loadedYear is set whenever changes exist.
            var answer = DaqiqDialogs.ConfirmYesNoCancel(
                this,
                Messages.C3104,
                Messages.C2041 + _loadedYear.Name + Messages.C4004 + NL + Messages.C2042,
                Messages.C1968,
                Messages.C3954,
                Messages.C3956);

            // A No answer closes without saving, and Cancel keeps the form open.
            if (answer == DaqiqDialogResult.No) return true;
            if (answer == DaqiqDialogResult.Cancel) return false;

            // Any other answer hands over to the close-button handler, and this close request is
            // refused so that handler decides what happens next.
            OnCloseClick(this, null);
            return false;
        }

        // ═════════ معاينة / إدارة الأرصدة الافتتاحية ═════════

        private string ValidateBalances()
        {
            decimal debitTotal = 0, creditTotal = 0;
            var mainProblems = new List<string>();
            foreach (DataRow r in _rows.Rows)
            {
                var main = (bool)r[Messages.C2097];
                var code = FormKit.SafeStr(r, Messages.C2020, UiStrings.EmptyValueText());
                var debit = ToDecimalValue(r[Messages.C1986]);
                var credit = ToDecimalValue(r[Messages.C1994]);
                // A main row holding any amount above a millionth is a problem, and it is skipped
                // so its amounts never reach the totals.
                if (main && (Math.Abs(debit) > 0.000001m || Math.Abs(credit) > 0.000001m))
                {
                    mainProblems.Add(code + Messages.C2044);
                    continue;
                }
                // Negative amounts are also listed as problems, although the totals below still
                // count them as zero.
                if (debit < 0 || credit < 0)
                    mainProblems.Add(code + Messages.C2045);
                debitTotal += Math.Max(0m, debit);
                creditTotal += Math.Max(0m, credit);
            }

            if (mainProblems.Count > 0)
                return string.Join(NL, mainProblems.Take(5)) + (mainProblems.Count > 5 ? NL + string.Format(Messages.C2046, mainProblems.Count - 5) : string.Empty);

            var tb = DaqiqDecimalPrecision.RoundToMoney(debitTotal - creditTotal);
            // After the per-row checks pass, a rounded debit-minus-credit gap above half a
            // thousandth is reported with both totals and the difference.
            if (Math.Abs(tb) > 0.0005m)
                return Messages.C2047 + NL + Messages.C1996 + DaqiqMoneyPrint.FormatBase(debitTotal) + NL + Messages.C1997 + DaqiqMoneyPrint.FormatBase(creditTotal) + NL + Messages.C2048 + DaqiqMoneyPrint.FormatBase(tb);

            return null;
        }

        /// <summary>
        /// Lists the codes of non-main rows that hold an amount and whose value in the C2023 column
        /// equals C3027.
        /// </summary>
        private List<string> CollectRowsNeedingAttention()
        {
            var list = new List<string>();
            foreach (DataRow r in _rows.Rows)
            {
                if ((bool)r[Messages.C2097]) continue;
                var debit = ToDecimalValue(r[Messages.C1986]);
                var credit = ToDecimalValue(r[Messages.C1994]);
                if (Math.Abs(debit) < 0.000001m && Math.Abs(credit) < 0.000001m) continue;
                // Hard cast: the value in this column is expected to be a string on every row that
                // reaches this point.
                var type = (string)r[Messages.C2023];
                if (type != Messages.C3027) continue;
                list.Add(FormKit.SafeStr(r, Messages.C2020, UiStrings.EmptyValueText()));
            }
            return list;
        }

        /// <summary>
        /// Builds the totals shown in the review. Every amount is rounded to money first, and rows
        /// that round to zero are not counted at all.
        /// </summary>
        private TotalsAccumulator ComputeTotals()
        {
            var s = new TotalsAccumulator();
            foreach (DataRow r in _rows.Rows)
            {
                if ((bool)r[Messages.C2097]) continue;
                var debit = RoundMoney(ToDecimalValue(r[Messages.C1986]));
                var credit = RoundMoney(ToDecimalValue(r[Messages.C1994]));
                if (Math.Abs(debit) < 0.000001m && Math.Abs(credit) < 0.000001m)
                    continue; // عدد الحسابات المدخلة = التي فيها رصيد فقط

                var type = FormKit.SafeStr(r, Messages.C2098, UiStrings.EmptyValueText());
                // Permanent account types add to the debit and credit totals and the
                // entered-account count, with negatives counted as zero.
                if (OpeningBalanceJournalService.IsPermanentAccountType(type))
                {
                    s.Debit += Math.Max(0m, debit);
                    s.Credit += Math.Max(0m, credit);
                    s.Count++;
                }
                else if (OpeningBalanceJournalService.IsKnownAccountType(type))
                {
                    s.TemporaryCount++;
                    s.TemporaryNet += credit - debit;
                }
            }
            return s;
        }

        /// <summary>
        /// Builds the rows that are sent to the journal service for committing.
        /// </summary>
        private List<OpeningBalanceJournalService.ManualBalanceInput> BuildManualBalanceInputs()
        {
            var list = new List<OpeningBalanceJournalService.ManualBalanceInput>();
            foreach (DataRow r in _rows.Rows)
            {
                var debit = ToDecimalValue(r[Messages.C1986]);
                var credit = ToDecimalValue(r[Messages.C1994]);
                // Every main row is included whatever its amounts, and other rows are included
                // only when debit or credit is non-zero, negative values included. The main rows
                // therefore reach the service even when empty.
                if ((bool)r[Messages.C2097] || debit != 0 || credit != 0)
                {
                    list.Add(new OpeningBalanceJournalService.ManualBalanceInput
                    {
                        AccountID = Convert.ToInt32(r[Messages.C2019], CultureInfo.InvariantCulture),
                        AccountCode = FormKit.SafeStr(r, Messages.C2020, UiStrings.EmptyValueText()),
                        AccountType = FormKit.SafeStr(r, Messages.C2098, UiStrings.EmptyValueText()),
                        IsMainAccount = (bool)r[Messages.C2097],
                        Debit = debit,
                        Credit = credit
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Composes the confirmation text shown before committing. The wording depends on whether
        /// _state already holds an existing entry.
        /// </summary>
        private string BuildSummaryText(TotalsAccumulator totals)
        {
            var hasExisting = _state.Existing != null;
            var target = _state.Resolution?.Target;
            var sb = new StringBuilder();
            sb.AppendLine(hasExisting
                ? UiStrings.ExistingEntryPrefix() + _state.Existing.RegHeadCode + UiStrings.ExistingEntrySuffix()
                : UiStrings.NewEntryHeader());
            sb.AppendLine();
            sb.AppendLine(UiStrings.FiscalYearLabel() + _loadedYear.Name);
            // The target period line appears only when the state's resolution has a target. Its
            // second tuple item is printed as-is and its third is formatted with the invariant
            // culture.
            if (target.HasValue)
                sb.AppendLine(UiStrings.TargetPeriodLabel() + target.Value.Item2 + UiStrings.DateSeparator() + target.Value.Item3.ToString(Messages.C3760, CultureInfo.InvariantCulture));
            sb.AppendLine(UiStrings.CostCenterLabel() + (_centerId > 0 ? _centerName : Messages.C3999));
            sb.AppendLine();
            sb.AppendLine(string.Format(UiStrings.EnteredAccountsFormat(), totals.Count));
            sb.AppendLine(Messages.C1996 + DaqiqMoneyPrint.FormatBase(totals.Debit));
            sb.AppendLine(Messages.C1997 + DaqiqMoneyPrint.FormatBase(totals.Credit));
            // The temporary-accounts section, with its count, net value and note, is added only
            // when ComputeTotals found at least one such row.
            if (totals.TemporaryCount > 0)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format(UiStrings.TemporaryAccountsFormat(), totals.TemporaryCount, DaqiqMoneyPrint.FormatBase(totals.TemporaryNet)));
                sb.AppendLine(UiStrings.TemporaryAccountsNote());
            }
            sb.AppendLine();
            sb.AppendLine(UiStrings.ReviewNote());
            sb.AppendLine();
            sb.Append(hasExisting ? UiStrings.UpdateConfirmQuestion() : UiStrings.CreateConfirmQuestion());
            return sb.ToString();
        }

        /// <summary>
        /// Turns the commit outcome into a notice. Created and updated results include the entry
        /// code, and any other action reports that nothing changed.
        /// </summary>
        private static string DescribeCommitResult(OpeningBalanceJournalService.OpeningBalancesCommitResult result)
        {
            switch (result.EntryAction)
            {
                case OpeningBalanceJournalService.OpeningEntryAction.Created:
                    return UiStrings.EntryCreatedPrefix() + result.RegHeadCode + Messages.C4004;
                case OpeningBalanceJournalService.OpeningEntryAction.Updated:
                    return UiStrings.EntryUpdatedPrefix() + result.RegHeadCode + UiStrings.EntryUpdatedSuffix();
                default:
                    return UiStrings.NoEntryChange();
            }
        }
    }
}
