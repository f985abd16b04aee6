/*
 * Handles typed, pasted and keyed input for the debit and credit amount cells of the opening
 * balance grid, and the keyboard movement between cells. Typing on the grid, F2 or Backspace
 * starts an edit through BeginCellEdit, which stores any starting text in shared pending fields
 * that FocusEditor or OnPreparingCellForEdit later put into the editor TextBox and then clear.
 * While a cell is being edited, typed and pasted text is screened by MelroliaInlineMathEngine, and
 * commit keys evaluate the text before OnCellEditEnding validates it and stores it through
 * SetDebitCreditValue. Row and Tab moves first commit pending edits, continue only when that
 * succeeds, and skip rows whose ez() flag is true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        /// <summary>
        /// Opens an amount cell only when the control is editable, the column maps to an amount
        /// path and ShouldKeepRow accepts the row. The row is selected, scrolled into view and made
        /// current before BeginEdit so the grid opens this cell. A null initialText means no
        /// pending text. Any non-null value, including the empty string Backspace passes, is stored
        /// as pending and later replaces the cell content.
        /// </summary>
        private void BeginCellEdit(DataRowView target, DataGridColumn column, string initialText, bool directEntry)
        {
            var path = this.GetAmountColumnName(column);
            if (!IsEditableState || target == null || path == null || !ShouldKeepRow(target, path)) return;
            _grid.SelectedItem = target;
            _grid.ScrollIntoView(target, column);
            _grid.CurrentCell = new DataGridCellInfo(target, column);
            _isDirectEntryMode = directEntry;
            if (initialText != null)
            {
                _hasPendingDirectEdit = true;
                _pendingDirectEditText = initialText;
            }
            else
            {
                _hasPendingDirectEdit = false;
                _pendingDirectEditText = null;
            }
            _grid.BeginEdit();
            // Forces layout so the editing TextBox is generated and can be found in the cell right
            // away.
            _grid.UpdateLayout();
            var cell = this.GetCellContainer(target, column);
            var editor = cell != null ? FindVisualChild<TextBox>(cell) : null;
            // OnPreparingCellForEdit may already have used the pending text while BeginEdit ran.
            // Checking the flag again keeps the text from being applied twice.
            if (editor != null && _hasPendingDirectEdit)
                this.FocusEditor(editor);
        }

        /// <summary>
        /// Gives keyboard focus to the editor and sets its text and caret. Pending text is used
        /// once: for example, pending "5" becomes Text "5" with the caret at 1. With no pending
        /// text, F2-style editing selects everything so the next keystroke overwrites it. Direct
        /// entry keeps the text and puts the caret at the end.
        /// </summary>
        private void FocusEditor(TextBox editParam)
        {
            if (editParam == null) return;
            editParam.Focus();
            Keyboard.Focus(editParam);
            if (_hasPendingDirectEdit)
            {
                string pendingText = _pendingDirectEditText ?? string.Empty;
                // The flags are cleared before Text is set, so the pending text cannot be applied
                // again if this method is reached a second time.
                _hasPendingDirectEdit = false;
                _pendingDirectEditText = null;
                editParam.Text = pendingText;
                editParam.SelectionStart = editParam.Text.Length;
                editParam.SelectionLength = 0;
            }
            else if (!_isDirectEntryMode)
            {
                editParam.SelectAll();
            }
            else
            {
                editParam.SelectionStart = editParam.Text.Length;
                editParam.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Cancels any edit the DataGrid starts by itself under the same conditions BeginCellEdit
        /// checks. This way non-amount columns and rows rejected by ShouldKeepRow never open an
        /// editor.
        /// </summary>
        private void OnBeginningCellEdit(object sender, DataGridBeginningEditEventArgs editEvt)
        {
            var target = editEvt.Row == null ? null : editEvt.Row.Item as DataRowView;
            var path = this.GetAmountColumnName(editEvt.Column);
            if (!IsEditableState || target == null || path == null || !ShouldKeepRow(target, path)) editEvt.Cancel = true;
        }

        /// <summary>
        /// Sets up each editing TextBox. It clears the danger border and tooltip that a failed
        /// commit in OnCellEditEnding leaves behind, turns off the input method, and attaches the
        /// text, key and paste filters. Each handler is removed before it is added so an editor
        /// prepared again does not get it twice.
        /// </summary>
        private void OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs editEvt)
        {
            var editor = editEvt.EditingElement as TextBox;
            var path = this.GetAmountColumnName(editEvt.Column);
            if (editor == null || path == null) return;
            editor.ClearValue(Control.BorderBrushProperty);
            editor.ToolTip = null;
            InputMethod.SetIsInputMethodEnabled(editor, false);
            editor.PreviewTextInput -= this.FilterEditorTextInput;
            editor.PreviewTextInput += this.FilterEditorTextInput;
            editor.PreviewKeyDown -= this.OnEditorKeyDown;
            editor.PreviewKeyDown += this.OnEditorKeyDown;
            DataObject.RemovePastingHandler(editor, this.OnEditorPaste);
            DataObject.AddPastingHandler(editor, this.OnEditorPaste);
            // When BeginCellEdit has pending text, that text wins over both the typed-text case
            // and the stored amount.
            if (_hasPendingDirectEdit)
            {
                this.FocusEditor(editor);
                return;
            }
            // For an edit started by a text composition, the DataGrid text column puts the typed
            // text into the editor itself. The stored amount is therefore not written over it.
            if (editEvt.EditingEventArgs is TextCompositionEventArgs)
                return;

            var target = editEvt.Row == null ? null : editEvt.Row.Item as DataRowView;
            if (target == null) return;
            decimal amount = ToDecimalValue(target.Row[path]);
            // Zero is shown as an empty editor. Other amounts use the lJ() format with the
            // invariant culture, matching what OnCellEditEnding writes back.
            editor.Text = amount == 0 ? string.Empty : amount.ToString(Localization2.UiStrings.lJ(), CultureInfo.InvariantCulture);
            if (!_isDirectEntryMode)
                editor.SelectAll();
            else
                editor.SelectionStart = editor.Text.Length;
        }

        /// <summary>
        /// Turns a printable keystroke on the grid, when no TextBox or ComboBox has focus, into a
        /// direct-entry edit that starts with that keystroke. Alt or Ctrl chords and control
        /// characters are left to other handlers. In a read-only state or with no current row, the
        /// keystroke is swallowed.
        /// </summary>
        private void OnGridTextInput(object sender, TextCompositionEventArgs textEvt)
        {
            if (textEvt.OriginalSource is TextBox || Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;

            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != ModifierKeys.None)
                return;
            if (string.IsNullOrEmpty(textEvt.Text) || char.IsControl(textEvt.Text[0]))
                return;

            if (!IsEditableState)
            {
                textEvt.Handled = true;
                this.ShowStatusWarning();
                return;
            }

            var target = _grid.CurrentItem as DataRowView ?? _grid.SelectedItem as DataRowView;
            if (target == null)
            {
                textEvt.Handled = true;
                return;
            }

            // A non-amount current column falls back to debit, so typing while a label cell is
            // current starts a debit entry.
            var column = _grid.CurrentColumn == _colDebit || _grid.CurrentColumn == _colCredit ? _grid.CurrentColumn : _colDebit;
            string path = this.GetAmountColumnName(column);
            if (!ShouldKeepRow(target, path))
            {
                textEvt.Handled = true;
                this.ShowNotice(Localization2.UiStrings.IkS(), StatusKind.Warning);
                return;
            }

            string text;
            // The character is screened as if typed into an empty editor at position 0. A rejected
            // character is swallowed without opening an editor.
            if (!MelroliaInlineMathEngine.TryFilterTypedText(textEvt.Text, string.Empty, 0, false, out text))
            {
                textEvt.Handled = true;
                return;
            }

            // Marked handled so the grid does not also begin its own edit with the same character.
            textEvt.Handled = true;
            this.BeginCellEdit(target, column, text, true);
        }

        /// <summary>
        /// Treats each keystroke as replacing the selection. The selection is clamped to the text
        /// so Remove cannot go out of range. The selected part is removed to give baseText, and
        /// TryFilterTypedText decides what goes in at start. Example: Text "1234" with start 2 and
        /// length 1 gives baseText "124" and an insertion at index 2.
        /// </summary>
        private void FilterEditorTextInput(object sender, TextCompositionEventArgs textEvt)
        {
            var editor = sender as TextBox;
            if (editor == null) return;
            string oldText = editor.Text ?? string.Empty;
            int start = Math.Max(0, Math.Min(editor.SelectionStart, oldText.Length));
            int length = Math.Max(0, Math.Min(editor.SelectionLength, oldText.Length - start));
            string baseText = oldText.Remove(start, length);
            string accepted;
            if (!MelroliaInlineMathEngine.TryFilterTypedText(textEvt.Text, baseText, start, false, out accepted))
            {
                textEvt.Handled = true;
                return;
            }

            // If the filter accepted the text unchanged, the TextBox inserts it normally.
            // Otherwise the changed text is inserted here and the event is marked handled.
            if (string.Equals(textEvt.Text, accepted, StringComparison.Ordinal)) return;
            editor.Text = baseText.Insert(start, accepted);
            editor.SelectionStart = start + accepted.Length;
            editor.SelectionLength = 0;
            textEvt.Handled = true;
        }

        /// <summary>
        /// Handles paste inside an amount editor. A paste with no text format is cancelled. Text
        /// containing a tab or line feed is treated as a block of cells: both edit levels are
        /// cancelled and the grid-level PasteFromClipboard takes over. A single value has the ld(),
        /// FGA() and FieldSeparator() strings removed and is trimmed, then screened like typed
        /// text.
        /// </summary>
        private void OnEditorPaste(object sender, DataObjectPastingEventArgs pasteEvt)
        {
            if (!pasteEvt.DataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText) && !pasteEvt.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                pasteEvt.CancelCommand();
                return;
            }

            // Unicode text is preferred, then plain text, then an empty string.
            string text = pasteEvt.DataObject.GetData(System.Windows.DataFormats.UnicodeText) as string
                        ?? pasteEvt.DataObject.GetData(System.Windows.DataFormats.Text) as string
                        ?? string.Empty;
            if (text.IndexOf('\t') >= 0 || text.IndexOf('\n') >= 0)
            {
                pasteEvt.CancelCommand();
                _grid.CancelEdit(DataGridEditingUnit.Cell);
                _grid.CancelEdit(DataGridEditingUnit.Row);
                this.PasteFromClipboard();
                return;
            }

            var editor = sender as TextBox;
            if (editor != null)
            {
                string oldText = editor.Text ?? string.Empty;
                int start = Math.Max(0, Math.Min(editor.SelectionStart, oldText.Length));
                int length = Math.Max(0, Math.Min(editor.SelectionLength, oldText.Length - start));
                string baseText = oldText.Remove(start, length);
                string accepted;
                string normalizedForParse = text
                    .Replace(Localization2.UiStrings.ld(), string.Empty)
                    .Replace(Localization2.UiStrings.FGA(), string.Empty)
                    .Replace(Localization2.UiStrings.FieldSeparator(), string.Empty)
                    .Trim();
                // A filter rejection or an empty result cancels the paste and shows a warning, so
                // nothing reaches the editor.
                if (!MelroliaInlineMathEngine.TryFilterTypedText(normalizedForParse, baseText, start, false, out accepted) || string.IsNullOrEmpty(accepted))
                {
                    pasteEvt.CancelCommand();
                    this.ShowNotice(Localization2.UiStrings.FGa(), StatusKind.Warning);
                    return;
                }

                // The built-in paste is cancelled even on success because the accepted text is
                // inserted over the selection by hand below. Letting it run would also paste the
                // raw clipboard text.
                pasteEvt.CancelCommand();
                editor.Text = baseText.Insert(start, accepted);
                editor.SelectionStart = start + accepted.Length;
                editor.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Runs before the editor TextBox handles keys. Space is always blocked. Ctrl+V with a tab
        /// or line feed in the clipboard leaves the editor and pastes into the grid, as
        /// OnEditorPaste does. Commit keys evaluate the editor text first: Enter, Up, Down, Tab,
        /// F9, Ctrl+S, and Left or Right in direct entry only. A failed evaluation stops the key,
        /// shows the error and leaves the editor focused with its text selected.
        /// </summary>
        private void OnEditorKeyDown(object sender, KeyEventArgs keyEvt)
        {
            if (keyEvt.Key == Key.Space)
            {
                keyEvt.Handled = true;
                return;
            }

            if (keyEvt.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                string clipText = ReadClipboardText();
                if (!string.IsNullOrEmpty(clipText))
                {
                    if (clipText.IndexOf('\t') >= 0 || clipText.IndexOf('\n') >= 0)
                    {
                        keyEvt.Handled = true;
                        _grid.CancelEdit(DataGridEditingUnit.Cell);
                        _grid.CancelEdit(DataGridEditingUnit.Row);
                        this.PasteFromClipboard();
                        return;
                    }
                }
            }

            bool isCommitKey = keyEvt.Key == Key.Return || keyEvt.Key == Key.Down || keyEvt.Key == Key.Up || keyEvt.Key == Key.Tab
                            || ((keyEvt.Key == Key.Left || keyEvt.Key == Key.Right) && _isDirectEntryMode)
                            || keyEvt.Key == Key.F9
                            || (keyEvt.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);

            if (isCommitKey)
            {
                var box = sender as TextBox;
                if (box != null && !string.IsNullOrWhiteSpace(box.Text))
                {
                    // On success the editor text is replaced by result.CleanText, or by an empty
                    // string when the value is 0. The commit that follows then parses already
                    // normalized text.
                    var result = MelroliaInlineMathEngine.Evaluate(box.Text, false, 7, true, false);
                    if (!result.IsSuccess)
                    {
                        keyEvt.Handled = true;
                        this.ShowNotice(result.ErrorMessage ?? Localization2.UiStrings.FGB(), StatusKind.Error);
                        box.Focus();
                        box.SelectAll();
                        return;
                    }

                    string cleanTxt = result.Value == 0 ? string.Empty : result.CleanText;
                    if (!string.Equals(box.Text, cleanTxt, StringComparison.Ordinal))
                    {
                        box.Text = cleanTxt;
                        box.SelectionStart = box.Text.Length;
                        box.SelectionLength = 0;
                    }
                    // The warning is shown only for the trailing-operator case. Evaluation still
                    // counts as a success there, so the move goes on.
                    if (result.Kind == MelroliaMathEvaluationKind.TrailingOperatorTrimmed && !string.IsNullOrWhiteSpace(result.WarningMessage))
                        this.ShowNotice(result.WarningMessage, StatusKind.Warning);
                }
            }

            // Enter and Down move to the next eligible row and Up to the previous one. MoveRowBy
            // commits the edit before moving. Ctrl+S is only normalized here and is passed on
            // unhandled.
            if (keyEvt.Key == Key.Return || keyEvt.Key == Key.Down)
            {
                keyEvt.Handled = true;
                this.MoveRowBy(1);
                return;
            }

            if (keyEvt.Key == Key.Up)
            {
                keyEvt.Handled = true;
                this.MoveRowBy(-1);
                return;
            }

            if (keyEvt.Key == Key.Tab)
            {
                keyEvt.Handled = true;
                bool backward = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                this.MoveToNextEntryCell(backward ? -1 : 1);
                return;
            }

            // Arrows leave the editor only in direct entry. In F2-style editing they move the
            // caret inside the text. Left maps to step +1 and Right to step -1 in
            // MoveAcrossColumns.
            if (keyEvt.Key == Key.Left || keyEvt.Key == Key.Right)
            {
                if (_isDirectEntryMode)
                {
                    keyEvt.Handled = true;
                    this.MoveAcrossColumns(keyEvt.Key == Key.Left ? 1 : -1);
                    return;
                }
            }

            // Escape cancels both the cell edit and the row edit, which drops the typed text. The
            // same cell then gets focus back so keyboard moves continue from it. Column and row
            // are read before cancelling ends the edit.
            if (keyEvt.Key == Key.Escape)
            {
                keyEvt.Handled = true;
                var col = _grid.CurrentColumn;
                var target = _grid.CurrentItem as DataRowView ?? _grid.SelectedItem as DataRowView;
                _grid.CancelEdit(DataGridEditingUnit.Cell);
                _grid.CancelEdit(DataGridEditingUnit.Row);
                if (target != null && col != null)
                    this.FocusCell(target, col);
            }
            else if (keyEvt.Key == Key.F9)
            {
                keyEvt.Handled = true;
                // F9 balances the row only when the commit succeeds. A value rejected in
                // OnCellEditEnding makes CommitPendingEdits return false.
                if (this.CommitPendingEdits())
                    this.BalanceSelectedRow();
            }
        }

        /// <summary>
        /// Validates and stores a committed amount. Cancelled edits are ignored. Empty text means
        /// 0. Text is evaluated by MelroliaInlineMathEngine first. If that fails,
        /// FormKit.TryParseUserDecimal is tried, and negative results are rejected.
        /// </summary>
        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs editEvt)
        {
            if (editEvt.EditAction != DataGridEditAction.Commit)
                return;

            var path = this.GetAmountColumnName(editEvt.Column);
            var target = editEvt.Row == null ? null : editEvt.Row.Item as DataRowView;
            var editor = editEvt.EditingElement as TextBox;
            if (path == null || target == null || editor == null) return;
            string raw = (editor.Text ?? string.Empty).Trim();
            decimal amount = 0;
            string error = null;
            if (raw.Length > 0)
            {
                var result = MelroliaInlineMathEngine.Evaluate(raw, false, 7, true, false);
                if (!result.IsSuccess)
                {
                    decimal parsedDecimal;
                    // This second parse lets plain numbers through even when the evaluator rejects
                    // them. Only when both fail does the evaluator's message, or IkT() followed by
                    // the raw text, become the error.
                    if (FormKit.TryParseUserDecimal(raw, out parsedDecimal))
                    {
                        if (parsedDecimal < 0)
                            error = Localization2.UiStrings.Iks();
                        else
                            amount = parsedDecimal;
                    }
                    else
                    {
                        error = result.ErrorMessage ?? Localization2.UiStrings.IkT() + raw;
                    }
                }
                else
                {
                    amount = result.Value;
                    if (result.Kind == MelroliaMathEvaluationKind.TrailingOperatorTrimmed && !string.IsNullOrWhiteSpace(result.WarningMessage))
                        this.ShowNotice(result.WarningMessage, StatusKind.Warning);
                }
            }
            // A row whose ez() flag is true may hold only 0. Any nonzero amount on it is rejected
            // even when it parsed.
            if (error == null && FormKit.SafeBool(target, Localization2.UiStrings.ez(), false) && amount != 0)
                error = Localization2.UiStrings.Ikt();
            if (error != null)
            {
                // Cancelling keeps the editor open with a danger border and tooltip.
                // OnPreparingCellForEdit clears these the next time an editor is prepared.
                editEvt.Cancel = true;
                editor.BorderBrush = FormKit.DangerBrush();
                editor.ToolTip = error;
                this.ShowNotice(error, StatusKind.Error);
                return;
            }
            // The rounded amount goes through SetDebitCreditValue, and the value it returns for
            // this column is written back to the editor. What stays visible therefore matches what
            // was stored after NormalizeDebitCredit, for example an empty editor for 0.
            var normalizedAmount = SetDebitCreditValue(target.Row, path, RoundMoney(amount));
            string normalized = normalizedAmount == 0 ? string.Empty : normalizedAmount.ToString(Localization2.UiStrings.lJ(), CultureInfo.InvariantCulture);
            if (!string.Equals(editor.Text, normalized, StringComparison.Ordinal)) editor.Text = normalized;
            this.ScheduleTotalsRefresh();
        }

        /// <summary>
        /// Puts amount into the side named by path and reads the other side from the row.
        /// NormalizeDebitCredit then adjusts the pair, and both sides are written back. Column bbU
        /// is recomputed from column eZ() as invariant text and the pair through
        /// ManualBalanceFromDebitCredit. Returns the stored value of the edited side. A path
        /// matching neither name leaves both sides as read.
        /// </summary>
        private static decimal SetDebitCreditValue(DataRow row, string path, decimal amount)
        {
            decimal debit = string.Equals(path, Localization2.UiStrings.bGe(), StringComparison.Ordinal) ? amount : ToDecimalValue(row[Localization2.UiStrings.bGe()]);
            decimal credit = string.Equals(path, Localization2.UiStrings.bGF(), StringComparison.Ordinal) ? amount : ToDecimalValue(row[Localization2.UiStrings.bGF()]);
            JournalLineNettingHelper.NormalizeDebitCredit(ref debit, ref credit, 7);
            row[Localization2.UiStrings.bGe()] = debit;
            row[Localization2.UiStrings.bGF()] = credit;
            row[Localization2.UiStrings.bbU()] = OpeningBalanceJournalService.ManualBalanceFromDebitCredit(
                Convert.ToString(row[Localization2.UiStrings.eZ()], CultureInfo.InvariantCulture),
                debit,
                credit);
            return string.Equals(path, Localization2.UiStrings.bGe(), StringComparison.Ordinal) ? debit : credit;
        }

        /// <summary>
        /// Grid-level keys, active only when no TextBox or ComboBox has focus, so they never
        /// compete with OnEditorKeyDown. Any exception is reported through MelroliaUiGuard rather
        /// than escaping the key event.
        /// </summary>
        private void OnGridKeyDown(object sender, KeyEventArgs keyEvt)
        {
            try
            {
                if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                    return;
                var target = _grid.CurrentItem as DataRowView ?? _grid.SelectedItem as DataRowView;
                var column = _grid.CurrentColumn;
                if (keyEvt.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    keyEvt.Handled = true;
                    if (IsEditableState)
                        this.PasteFromClipboard();
                    else
                        this.ShowStatusWarning();
                    return;
                }
                // F2 opens the current amount cell, or debit for other columns, with no pending
                // text and directEntry false, so FocusEditor selects the existing amount. If
                // ShouldKeepRow refuses, the key falls through to the checks below.
                if (keyEvt.Key == Key.F2 && target != null)
                {
                    if (!IsEditableState)
                    {
                        keyEvt.Handled = true;
                        this.ShowStatusWarning();
                        return;
                    }
                    var editColumn = column == _colDebit || column == _colCredit ? column : _colDebit;
                    string editPath = this.GetAmountColumnName(editColumn);
                    if (ShouldKeepRow(target, editPath))
                    {
                        keyEvt.Handled = true;
                        this.BeginCellEdit(target, editColumn, null, false);
                        return;
                    }
                }
                if ((keyEvt.Key == Key.Delete || keyEvt.Key == Key.Back) && target != null && !IsEditableState)
                {
                    keyEvt.Handled = true;
                    this.ShowStatusWarning();
                    return;
                }
                // Delete clears the amount in place without opening an editor. SetDebitCreditValue
                // and the totals refresh run only for a nonzero amount, so deleting an empty cell
                // changes nothing.
                if (keyEvt.Key == Key.Delete && target != null && IsEditableState)
                {
                    string path = this.GetAmountColumnName(column);
                    if (path != null && ShouldKeepRow(target, path))
                    {
                        keyEvt.Handled = true;
                        if (ToDecimalValue(target.Row[path]) != 0)
                        {
                            SetDebitCreditValue(target.Row, path, 0);
                            this.ScheduleTotalsRefresh();
                        }
                        return;
                    }
                }
                // Backspace opens the cell in direct entry with empty pending text, so the old
                // amount is replaced by an empty editor.
                if (keyEvt.Key == Key.Back && target != null && IsEditableState)
                {
                    string path = this.GetAmountColumnName(column);
                    if (path != null && ShouldKeepRow(target, path))
                    {
                        keyEvt.Handled = true;
                        this.BeginCellEdit(target, column, string.Empty, true);
                        return;
                    }
                }
                if (keyEvt.Key == Key.Return && !keyEvt.Handled)
                {
                    keyEvt.Handled = true;
                    this.MoveRowBy(1);
                }
                else if ((keyEvt.Key == Key.Down && (column == _colDebit || column == _colCredit)) ||
                    (keyEvt.Key == Key.Up && (column == _colDebit || column == _colCredit)))
                {
                    keyEvt.Handled = true;
                    this.MoveRowBy(keyEvt.Key == Key.Up ? -1 : 1);
                }
                else if (keyEvt.Key == Key.Left || keyEvt.Key == Key.Right)
                {
                    keyEvt.Handled = true;
                    this.MoveAcrossColumns(keyEvt.Key == Key.Left ? 1 : -1);
                }
                else if (keyEvt.Key == Key.Tab)
                {
                    keyEvt.Handled = true;
                    bool backward = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    this.MoveToNextEntryCell(backward ? -1 : 1);
                }
                else if (keyEvt.Key == Key.F9)
                {
                    keyEvt.Handled = true;
                    this.BalanceSelectedRow();
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Localization2.UiStrings.IkU(), Localization2.UiStrings.aew(), Localization2.UiStrings.Iku(), MelroliaErrorCategory.Accounting, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Moves focus step rows away and keeps the current amount column, or debit otherwise. Rows
        /// whose ez() flag is true are skipped. The column is read before CommitPendingEdits ends
        /// the edit. With no selection and no found current row, start is -1, so step 1 searches
        /// from row 0 and step -1 does nothing. If no eligible row exists in that direction, focus
        /// stays where it is.
        /// </summary>
        private void MoveRowBy(int step)
        {
            if (_view == null || _view.Count == 0) return;
            var column = _grid.CurrentColumn == _colDebit || _grid.CurrentColumn == _colCredit ? _grid.CurrentColumn : _colDebit;
            if (!this.CommitPendingEdits()) return;
            int start = _grid.SelectedIndex;
            if (start < 0)
            {
                var currentTarget = _grid.CurrentItem as DataRowView;
                if (currentTarget != null) start = FindRowIndex(currentTarget);
            }
            for (int i = start + step; i >= 0 && i < _view.Count; i += step)
            {
                var target = _view[i];
                if (!FormKit.SafeBool(target, Localization2.UiStrings.ez(), false))
                {
                    this.FocusCell(target, column);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves across visible columns in display order, clamped at both ends. With 4 visible
        /// columns and index 3, step +1 stays on index 3. A current column not in the list goes to
        /// the first visible column. The row is the current item, else the selected one, else the
        /// first row, and flagged rows are not skipped here.
        /// </summary>
        private void MoveAcrossColumns(int step)
        {
            if (_view == null || _view.Count == 0) return;
            if (!this.CommitPendingEdits()) return;
            var target = _grid.CurrentItem as DataRowView ?? _grid.SelectedItem as DataRowView ?? _view[0];
            var columns = _grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            if (columns.Count == 0) return;
            int currentIndex = _grid.CurrentColumn != null ? columns.IndexOf(_grid.CurrentColumn) : -1;
            int next = currentIndex < 0 ? 0 : Math.Max(0, Math.Min(columns.Count - 1, currentIndex + step));
            this.FocusCell(target, columns[next]);
        }

        /// <summary>
        /// Tab order runs debit then credit within a row and wraps across rows. On credit (index
        /// 1), step +1 gives 2, past the end, so focus goes to the debit of the next row whose ez()
        /// flag is false. On debit, step -1 gives -1, so focus goes to the credit of the previous
        /// such row. A non-amount current column goes to debit.
        /// </summary>
        private void MoveToNextEntryCell(int step)
        {
            if (_view == null || _view.Count == 0) return;
            if (!this.CommitPendingEdits()) return;
            var sideColumns = new DataGridColumn[] { _colDebit, _colCredit };
            int start = _grid.SelectedIndex;
            if (start < 0)
            {
                var currentTarget = _grid.CurrentItem as DataRowView;
                if (currentTarget != null) start = FindRowIndex(currentTarget);
            }
            if (start < 0) start = 0;
            int currentSideIndex = _grid.CurrentColumn != null ? Array.IndexOf(sideColumns, _grid.CurrentColumn) : -1;
            int nextSideIndex = currentSideIndex < 0 ? 0 : currentSideIndex + step;

            if (nextSideIndex >= sideColumns.Length)
            {
                int nextRow = start + 1;
                while (nextRow < _view.Count && FormKit.SafeBool(_view[nextRow], Localization2.UiStrings.ez(), false)) nextRow++;
                if (nextRow < _view.Count)
                    this.FocusCell(_view[nextRow], sideColumns[0]);
                return;
            }
            if (nextSideIndex < 0)
            {
                int previousRow = start - 1;
                while (previousRow >= 0 && FormKit.SafeBool(_view[previousRow], Localization2.UiStrings.ez(), false)) previousRow--;
                if (previousRow >= 0)
                    this.FocusCell(_view[previousRow], sideColumns[sideColumns.Length - 1]);
                return;
            }

            // If the start row is itself flagged, the target side is kept but the row moves in the
            // direction of step to the nearest unflagged row. When no such row exists, nothing
            // moves.
            if (FormKit.SafeBool(_view[start], Localization2.UiStrings.ez(), false))
            {
                int adjustedStep = step >= 0 ? 1 : -1;
                int nextRow = start + adjustedStep;
                while (nextRow >= 0 && nextRow < _view.Count && FormKit.SafeBool(_view[nextRow], Localization2.UiStrings.ez(), false))
                    nextRow += adjustedStep;
                if (nextRow >= 0 && nextRow < _view.Count)
                    this.FocusCell(_view[nextRow], sideColumns[nextSideIndex]);
                return;
            }

            this.FocusCell(_view[start], sideColumns[nextSideIndex]);
        }

        /// <summary>
        /// Linear search that matches either the same DataRowView or another view over the same
        /// DataRow. Returns -1 when the row is not in _view.
        /// </summary>
        private int FindRowIndex(DataRowView target)
        {
            if (_view == null || target == null) return -1;
            for (int i = 0; i < _view.Count; i++)
                if (ReferenceEquals(_view[i], target) || ReferenceEquals(_view[i].Row, target.Row)) return i;
            return -1;
        }

        /// <summary>
        /// Selects, scrolls to and makes the cell current, then forces layout so its container
        /// exists. If the container is still not generated, focusing is tried once more at Loaded
        /// priority. If the cell is missing then too, the grid itself takes focus.
        /// </summary>
        private void FocusCell(DataRowView target, DataGridColumn column)
        {
            if (target == null || column == null) return;
            _grid.SelectedItem = target;
            _grid.ScrollIntoView(target, column);
            _grid.CurrentCell = new DataGridCellInfo(target, column);
            _grid.UpdateLayout();
            var cell = this.GetCellContainer(target, column);
            if (cell != null)
            {
                cell.Focus();
                Keyboard.Focus(cell);
            }
            else
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
                {
                    var delayedCell = this.GetCellContainer(target, column);
                    if (delayedCell != null)
                    {
                        delayedCell.Focus();
                        Keyboard.Focus(delayedCell);
                    }
                    else
                    {
                        _grid.Focus();
                    }
                });
            }
        }

        /// <summary>
        /// Walks from the row container to its DataGridCellsPresenter, then to the cell at the
        /// column's index in _grid.Columns, which is collection order and not display order.
        /// Returns null when the row container is not realized. The row template is applied if the
        /// presenter is missing, and the column is scrolled into view once if the cell container is
        /// missing.
        /// </summary>
        private DataGridCell GetCellContainer(DataRowView target, DataGridColumn column)
        {
            if (target == null || column == null || _grid == null) return null;
            var row = _grid.ItemContainerGenerator.ContainerFromItem(target) as DataGridRow;
            if (row == null) return null;
            var presenter = FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter == null)
            {
                row.ApplyTemplate();
                presenter = FindVisualChild<DataGridCellsPresenter>(row);
            }
            if (presenter == null) return null;
            int index = _grid.Columns.IndexOf(column);
            if (index < 0) return null;
            var cell = presenter.ItemContainerGenerator.ContainerFromIndex(index) as DataGridCell;
            if (cell == null)
            {
                _grid.ScrollIntoView(target, column);
                cell = presenter.ItemContainerGenerator.ContainerFromIndex(index) as DataGridCell;
            }
            return cell;
        }

        /// <summary>
        /// Depth-first search that tests each child before descending into it and returns the first
        /// match, or null.
        /// </summary>
        private static T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                T match = child as T;
                if (match != null) return match;
                match = FindVisualChild<T>(child);
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>
        /// Clipboard access can throw when the clipboard is unavailable. Any failure counts as
        /// empty text, so Ctrl+V falls through to the editor's normal paste and OnEditorPaste.
        /// </summary>
        private static string ReadClipboardText()
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Commits the cell first, then the row. The &amp;&amp; skips the row commit when the cell
        /// commit fails, for example when OnCellEditEnding cancelled it. With no grid or no table
        /// it returns true so callers go ahead.
        /// </summary>
        private bool CommitPendingEdits()
        {
            if (_grid == null || _rows == null) return true;
            return _grid.CommitEdit(DataGridEditingUnit.Cell, true) && _grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Reports changes by two tests. The first is any modified row whose current bbU value
        /// differs from its original. The second applies when the bbU values are unchanged: it is
        /// true when any row holds a nonzero bbU and the picker's date differs from _loadedAsOf.
        /// With no table or no loaded year it returns false.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            if (_rows == null || _loadedYear == null) return false;
            bool hasAmount = false;
            foreach (DataRow row in _rows.Rows)
            {
                if (row.RowState == DataRowState.Modified)
                {
                    decimal original = ToDecimalValue(row[Localization2.UiStrings.bbU(), DataRowVersion.Original]);
                    decimal current = ToDecimalValue(row[Localization2.UiStrings.bbU(), DataRowVersion.Current]);
                    if (original != current) return true;
                }
                // hasAmount looks at current values only and is not set again once true. The first
                // nonzero row is enough.
                if (!hasAmount && ToDecimalValue(row[Localization2.UiStrings.bbU()]) != 0) hasAmount = true;
            }
            var selectedDate = asOfPicker.SelectedDate;
            // A date change alone, with every amount zero, is not reported as unsaved.
            if (hasAmount && selectedDate.HasValue)
                return selectedDate.Value.Date != _loadedAsOf.Date;
            return false;
        }
    }
}
