/*
 * Filters the journal tree into the visible row list and turns grid mouse and keyboard input into
 * an Excel-like editing flow. RefreshVisibleNodes rebuilds _visibleNodes from _allNodes using the
 * search box, nature, cost-center, hide-main and affected-only controls, and clicks, double-clicks
 * and Space toggle IsExpanded on nodes with children. Typing on a debit, credit or notes cell
 * calls BeginEditCell, which sets _isDirectEntryMode and queues the typed text in
 * _hasPendingDirectEdit/_pendingDirectEditText for FocusAndSelectText to consume once the editor
 * TextBox exists. Typed and pasted text passes through DaqiqInlineMathEngine, and navigation keys
 * evaluate the editor's expression before OnGridPreviewKeyDown moves focus. Clipboard text
 * containing tabs or newlines cancels the edit and goes to PasteFromClipboard.
 */
#nullable disable
using RalveDor.AppClasses.TreeJournal;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RalveDor.AppForms.RegsSurface
{
    /// <summary>
    /// واجهة WPF احترافية لجدول الموازنة (دفتر الأستاذ) — بدون DevExpress.
    /// </summary>
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        // ═══════════════════════════════════════════════════════════════════════
        // Filtering & flatten
        // ═══════════════════════════════════════════════════════════════════════

        private void RefreshVisibleNodes()
        {
            // Until the node list is loaded there is nothing to filter, and _visibleNodes is left
            // as it was.
            if (_allNodes == null) return;

            var normalizedSearch = DaqiqNavCatalog.NormalizeForSearch(_txtSearch?.Text ?? string.Empty);
            // The normalized search is split on spaces and every token must match, so "cash box"
            // gives two tokens that must both occur in a node's search text.
            var tokens = string.IsNullOrWhiteSpace(normalizedSearch)
                ? Array.Empty<string>()
                : normalizedSearch.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var natureFilter = TreeNatureFilter.All;
            // The nature filter stays All unless the selected combo item's Tag holds a
            // TreeNatureFilter value.
            if (_cboNatureFilter?.SelectedItem is ComboBoxItem nfItem && nfItem.Tag is TreeNatureFilter nfVal)
                natureFilter = nfVal;

            // Only a positive integer selection counts as a cost-center filter; zero, a negative
            // id or a non-int value means no filter.
            int? ccFilter = _cboFilterCostCenter?.SelectedValue is int ccId && ccId > 0 ? ccId : (int?)null;
            // The header cost center is passed down so MatchesFilter can use it for affected rows
            // that have no cost center of their own.
            var headerCcId = GetHeaderCostCenterId();
            bool hideMain = _chkHideMain?.IsChecked == true;
            bool affectedOnly = _chkAffectedOnly?.IsChecked == true;

            // Hide-main is left out of this flag because it has its own branch below; when neither
            // applies, expansion state alone decides what is shown.
            bool isFiltered = tokens.Length > 0
                              || natureFilter != TreeNatureFilter.All
                              || ccFilter.HasValue
                              || affectedOnly;

            List<TreeJournalNode> newVisible;

            if (hideMain)
            {
                // In hide-main mode the result is a flat list of matching non-main nodes with no
                // ancestors added and expansion ignored; with no other filter active this is every
                // non-main node.
                newVisible = _allNodes.Where(t => !t.IsMainAccount && MatchesFilter(t, tokens, natureFilter, ccFilter, headerCcId, affectedOnly)).ToList();
            }
            else if (isFiltered)
            {
                // A match brings its whole parent chain with it so the tree context stays visible,
                // and expansion state is ignored while filtering.
                var includeSet = new HashSet<TreeJournalNode>();
                foreach (var node in _allNodes)
                {
                    if (!MatchesFilter(node, tokens, natureFilter, ccFilter, headerCcId, affectedOnly)) continue;
                    // القسم الرئيسي لا يُعاد لمجرد احتوائه حساباً فرعياً
                    if (node.IsMainAccount && (affectedOnly || ccFilter.HasValue)) continue;
                    includeSet.Add(node);
                    var p = node.Parent;
                    int guard = 0;
                    // Parents are added even when they are main accounts, so the skip above only
                    // stops a main account from appearing through its own match. The counter caps
                    // the walk at 32 parents.
                    while (p != null && guard++ < 32) { includeSet.Add(p); p = p.Parent; }
                }
                // Filtering _allNodes against the set, rather than enumerating the set, keeps the
                // rows in their original tree order.
                newVisible = _allNodes.Where(t => includeSet.Contains(t)).ToList();
            }
            else
            {
                // Without filters a node is shown only when every ancestor is expanded; top-level
                // nodes have no parent and are always shown.
                newVisible = new List<TreeJournalNode>(_allNodes.Count);
                foreach (var node in _allNodes)
                    if (IsAncestorChainExpanded(node))
                        newVisible.Add(node);
            }

            // The existing collection is cleared and refilled instead of being replaced, so any
            // reference to this same instance keeps seeing the current rows.
            _visibleNodes.Clear();
            foreach (var n in newVisible) _visibleNodes.Add(n);

            UpdateStatistics();
        }

        /// <summary>
        /// Returns false at the first collapsed parent; parents beyond 32 levels are not checked,
        /// so a deeper chain counts as expanded.
        /// </summary>
        private static bool IsAncestorChainExpanded(TreeJournalNode node)
        {
            var p = node.Parent;
            int guard = 0;
            while (p != null && guard++ < 32)
            {
                if (!p.IsExpanded) return false;
                p = p.Parent;
            }
            return true;
        }

        /// <summary>
        /// Each test returns false at the first condition that fails; a node passes only if it
        /// meets every active filter.
        /// </summary>
        private static bool MatchesFilter(
            TreeJournalNode node,
            string[] tokens, TreeNatureFilter natureFilter,
            int? ccFilter, int? headerCcId, bool affectedOnly)
        {
            if (affectedOnly && !node.IsAffected) return false;

            if (ccFilter.HasValue)
            {
                // The effective cost center is the node's own, else the header's when the node is
                // affected, else null, which never equals the filter. Example: filter 5, node
                // CostCenterId null, header 5 gives a match if the node is affected and an
                // exclusion if it is not.
                var effectiveCc = node.CostCenterId ?? (node.IsAffected ? headerCcId : null);
                if (effectiveCc != ccFilter.Value) return false;
            }

            if (!TreeSheetJournalService.MatchesNatureFilter(node, natureFilter)) return false;

            if (tokens != null && tokens.Length > 0)
            {
                // Each token is a case-insensitive ordinal substring test, so a node with no
                // search text fails as soon as any token is present.
                var haystack = node.NormalizedSearchText ?? string.Empty;
                foreach (var tok in tokens)
                    if (haystack.IndexOf(tok, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }

            return true;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // Expander click in the grid
        // ═══════════════════════════════════════════════════════════════════════

        private void ToggleExpandOnClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                // The clicked element's DataContext is the row's node; nodes without children are
                // ignored and the event is left unhandled.
                var node = fe.DataContext as TreeJournalNode;
                if (node != null && node.HasChildren)
                {
                    node.IsExpanded = !node.IsExpanded;
                    e.Handled = true;
                }
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // Row double-click → expand / focus editable cell
        // ═══════════════════════════════════════════════════════════════════════

        private void ToggleMainAccountOnGridClick(object sender, MouseButtonEventArgs e)
        {
            // The toggle uses the grid's selected row rather than the clicked element, and acts
            // only on main accounts that have children.
            var node = _grid.SelectedItem as TreeJournalNode;
            if (node != null && node.IsMainAccount && node.HasChildren)
            {
                node.IsExpanded = !node.IsExpanded;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from the clicked element to the grid to find the cell that was hit, then
        /// selects and focuses it itself, opening an editor on double-click.
        /// </summary>
        private void HandleGridCellClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject src)
            {
                var current = src;
                DataGridCell hitCell = null;

                while (current != null && current != _grid)
                {
                    // لا نُعيد معالجة النقرات على العناصر التفاعلية
                    if (current is Button || current is TextBox || current is ComboBox || current is ScrollBar)
                        return;

                    // Only the innermost DataGridCell on the way up is kept.
                    if (hitCell == null && current is DataGridCell hc)
                        hitCell = hc;

                    // Non-visual elements such as text content are not in the visual tree, so
                    // VisualTreeHelper.GetParent would throw on them and the logical parent is
                    // used instead.
                    current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                        ? (DependencyObject)VisualTreeHelper.GetParent(current)
                        : LogicalTreeHelper.GetParent(current);
                }

                if (hitCell == null) return;
                // Clicks on the cost-center column and on a cell already being edited return
                // unhandled and get the grid's default behaviour.
                if (hitCell.Column == _colCostCenter) return;
                if (hitCell.IsEditing) return;

                var node = hitCell.DataContext as TreeJournalNode;
                if (node == null) return;

                // Pending cell and row edits are committed before the selection moves, so a value
                // typed in another cell is saved first.
                _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

                _grid.SelectedItem = node;
                // Setting the current cell and keyboard focus makes the key handlers below act on
                // the clicked cell.
                _grid.CurrentCell = new DataGridCellInfo(node, hitCell.Column);
                hitCell.Focus();
                Keyboard.Focus(hitCell);

                // A double-click toggles a main account, or opens the editor on a debit, credit or
                // notes cell of an editable leaf with its text fully selected.
                if (e.ClickCount >= 2)
                {
                    if (node.IsMainAccount && node.HasChildren)
                    {
                        node.IsExpanded = !node.IsExpanded;
                    }
                    else if (node.IsEditableLeaf && !_isReadOnlyMode)
                    {
                        if (hitCell.Column == _colDebit || hitCell.Column == _colCredit || hitCell.Column == _colNotes)
                            BeginEditCell(node, hitCell.Column, replacementText: null, isDirectEntryMode: false);
                    }
                }

                // The click is marked handled once selection and focus have been set here.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels every edit attempt in read-only mode and on main-account rows, including the
        /// BeginEdit calls made from this file.
        /// </summary>
        private void OnGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (_isReadOnlyMode)
            {
                e.Cancel = true;
                return;
            }

            var item = e.Row?.Item as TreeJournalNode;
            if (item != null && item.IsMainAccount)
                e.Cancel = true;
        }

        private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox editor)
            {
                // Loaded can fire more than once for the same TextBox, so the handler is removed
                // before it is added to avoid attaching it twice.
                DataObject.RemovePastingHandler(editor, OnTextPasting);
                DataObject.AddPastingHandler(editor, OnTextPasting);
                FocusAndSelectText(editor);
            }
        }

        private void OnNotesTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            // The notes editor gets focus and selection but no pasting handler, so pastes into
            // notes are not filtered.
            if (sender is TextBox editor)
                FocusAndSelectText(editor);
        }

        /// <summary>
        /// Sets the caret in one of three ways: a queued preset replaces the text with the caret at
        /// its end, normal mode selects all so typing overwrites, and direct-entry mode puts the
        /// caret at the end.
        /// </summary>
        private void FocusAndSelectText(TextBox editor)
        {
            if (editor == null)
                return;

            editor.Focus();
            Keyboard.Focus(editor);

            if (_hasPendingDirectEdit)
            {
                var preset = _pendingDirectEditText ?? string.Empty;
                // The pending text is used once. When both the Loaded handler and BeginEditCell
                // reach this method, the second call finds the flag cleared and only moves the
                // caret to the end.
                _hasPendingDirectEdit = false;
                _pendingDirectEditText = null;

                // Example: typing 7 on a debit cell opens the editor holding "7" with the caret
                // after it.
                editor.Text = preset;
                editor.SelectionStart = editor.Text.Length;
                editor.SelectionLength = 0;
                return;
            }

            if (!_isDirectEntryMode)
            {
                editor.SelectAll();
                return;
            }

            editor.SelectionStart = editor.Text.Length;
            editor.SelectionLength = 0;
        }

        /// <summary>
        /// يفتح محرر الخلية المحدد (Excel‑style): يضع الـ column في حالة تحرير،
        /// يحقن النص اليدوي إن وُجد، وينقل الـ focus إلى المربع النصي.
        /// </summary>
        private void BeginEditCell(TreeJournalNode node, DataGridColumn column, string replacementText, bool isDirectEntryMode)
        {
            // Does nothing in read-only mode, for a null node or column, or for a row that is not
            // an editable leaf.
            if (_isReadOnlyMode || node == null || !node.IsEditableLeaf || column == null) return;

            _grid.SelectedItem = node;
            _grid.ScrollIntoView(node, column);
            // The row and column are selected, scrolled into view and made current before
            // BeginEdit so the grid opens this exact cell.
            _grid.CurrentCell = new DataGridCellInfo(node, column);

            // This mode stays set until the next BeginEditCell call, and it decides both the caret
            // placement and whether Left and Right move between columns.
            _isDirectEntryMode = isDirectEntryMode;

            // Any non-null text, including the empty string that Backspace sends, is queued to
            // replace the cell's text; null keeps the existing value.
            if (replacementText != null)
            {
                _hasPendingDirectEdit = true;
                _pendingDirectEditText = replacementText;
            }
            else
            {
                _hasPendingDirectEdit = false;
                _pendingDirectEditText = null;
            }

            _grid.BeginEdit();
            // UpdateLayout builds the editing template now, so the editor TextBox can be found
            // right away.
            _grid.UpdateLayout();

            // If the editor cannot be found, focus is left to the TextBox's own Loaded handler.
            var cell = FindCellContainer(node, column);
            var editor = cell != null ? FindVisualChild<TextBox>(cell) : null;
            if (editor != null)
                FocusAndSelectText(editor);
        }

        private void OnGridPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_isReadOnlyMode)
            {
                // In read-only mode, printable characters typed without Alt or Ctrl are swallowed
                // and a lock notice is shown.
                if (!string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0])
                    && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == 0)
                {
                    e.Handled = true;
                    ShowLockNotice();
                }
                return;
            }

            // While an editor or combo box has focus, typing is left to that control.
            if (e.OriginalSource is TextBox || Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;

            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != 0)
                return;

            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
                return;

            var node = _grid.CurrentItem as TreeJournalNode ?? _grid.SelectedItem as TreeJournalNode;
            // On main accounts and other non-editable rows, printable characters are swallowed.
            if (node == null || !node.IsEditableLeaf)
            {
                e.Handled = true;
                return;
            }

            var column = _grid.CurrentColumn;
            if (column == _colDebit || column == _colCredit)
            {
                // The first character is filtered as if typed into an empty cell. A rejected
                // character is dropped, and an accepted one opens the editor with the filtered
                // text as its preset.
                if (!TryFilterTypedText(e.Text, string.Empty, 0, out var allowedText))
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = true;
                BeginEditCell(node, column, allowedText, isDirectEntryMode: true);
                return;
            }

            // Printable characters on other columns, such as cost center, are not handled here.
            if (column == _colNotes)
            {
                // في خلية الملاحظات: أي حرف مطبوع يفتح المحرر بنفس النص
                e.Handled = true;
                BeginEditCell(node, _colNotes, e.Text, isDirectEntryMode: true);
            }
        }

        private void OnTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var editor = sender as TextBox;
            if (editor == null)
                return;

            var currentText = editor.Text ?? string.Empty;
            // The selection is clamped to the text, and the selected part is removed because the
            // typed text replaces it. Example: "1234" with start 1 and length 2 gives "14" and
            // insertion index 1.
            var selectionStart = Math.Max(0, Math.Min(editor.SelectionStart, currentText.Length));
            var selectionLength = Math.Max(0, Math.Min(editor.SelectionLength, currentText.Length - selectionStart));
            var textAfterReplacement = currentText.Remove(selectionStart, selectionLength);

            if (!TryFilterTypedText(
                    e.Text,
                    textAfterReplacement,
                    selectionStart,
                    out var allowedText))
            {
                // Text the filter rejects is dropped entirely.
                e.Handled = true;
                return;
            }

            // If the filter changed the text, the changed text is inserted by hand and the event
            // handled; otherwise the TextBox inserts the original input itself.
            if (!string.Equals(e.Text, allowedText, StringComparison.Ordinal))
            {
                editor.Text = textAfterReplacement.Insert(selectionStart, allowedText);
                editor.SelectionStart = selectionStart + allowedText.Length;
                editor.SelectionLength = 0;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Wraps the engine call with false fixed as its fourth argument, so grid-level typing and
        /// editor typing are filtered the same way.
        /// </summary>
        private static bool TryFilterTypedText(
            string incomingText,
            string textAfterReplacement,
            int insertionIndex,
            out string allowedText)
        {
            return DaqiqInlineMathEngine.TryFilterTypedText(
                incomingText,
                textAfterReplacement,
                insertionIndex,
                false,
                out allowedText);
        }

        private void OnTextPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Clipboard data with no text format is never pasted.
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                && !e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var clipboardText = e.DataObject.GetData(DataFormats.UnicodeText) as string
                                ?? e.DataObject.GetData(DataFormats.Text) as string
                                ?? string.Empty;

            // A tab or newline means a block of cells. The single-cell paste and the in-progress
            // edit are cancelled, and the block goes to PasteFromClipboard.
            if (clipboardText.IndexOf('\t') >= 0 || clipboardText.IndexOf('\n') >= 0)
            {
                e.CancelCommand();
                _grid.CancelEdit(DataGridEditingUnit.Cell);
                _grid.CancelEdit(DataGridEditingUnit.Row);
                PasteFromClipboard();
                return;
            }

            // When the sender is not a TextBox, the paste proceeds unchanged.
            if (!(sender is TextBox editor))
            {
                return;
            }

            var currentText = editor.Text ?? string.Empty;
            var selectionStart = Math.Max(0, Math.Min(editor.SelectionStart, currentText.Length));
            var selectionLength = Math.Max(0, Math.Min(editor.SelectionLength, currentText.Length - selectionStart));
            var textAfterReplacement = currentText.Remove(selectionStart, selectionLength);

            if (!DaqiqInlineMathEngine.TryFilterTypedText(
                    clipboardText.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty).Trim(),
                    textAfterReplacement,
                    selectionStart,
                    false,
                    out var filteredPaste)
                || string.IsNullOrEmpty(filteredPaste))
            {
                // A paste that is rejected or filters down to nothing is cancelled with a warning.
                e.CancelCommand();
                ShowNotice(DaqiqMessages.MathWarningIgnoredOperationsAndLetters, MessageKind.Warning);
                return;
            }

            // An accepted paste is always inserted by hand after cancelling the default command,
            // so only the filtered text lands. Example: "12" with the caret at the end and an
            // accepted "5" gives "125" with the caret after the 5.
            e.CancelCommand();
            editor.Text = textAfterReplacement.Insert(selectionStart, filteredPaste);
            editor.SelectionStart = selectionStart + filteredPaste.Length;
            editor.SelectionLength = 0;
        }

        private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is swallowed inside editors.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+V with block text is caught here as well, before OnTextPasting; single-line
                // clipboard text falls through to the normal paste path.
                var clipboardText = GetClipboardText();
                if (!string.IsNullOrEmpty(clipboardText)
                    && (clipboardText.IndexOf('\t') >= 0 || clipboardText.IndexOf('\n') >= 0))
                {
                    e.Handled = true;
                    _grid.CancelEdit(DataGridEditingUnit.Cell);
                    _grid.CancelEdit(DataGridEditingUnit.Row);
                    PasteFromClipboard();
                    return;
                }
            }

            // These keys leave the cell or save, so the expression is evaluated first. Left and
            // Right count only in direct-entry mode, because otherwise they move the caret inside
            // the text.
            var shouldCommitMathToken = e.Key == Key.Return
                                        || e.Key == Key.Down
                                        || e.Key == Key.Up
                                        || e.Key == Key.Tab
                                        || ((e.Key == Key.Left || e.Key == Key.Right) && _isDirectEntryMode)
                                        || e.Key == Key.F3
                                        || e.Key == Key.F5
                                        || (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);

            if (shouldCommitMathToken)
            {
                if (sender is TextBox editor && !string.IsNullOrWhiteSpace(editor.Text))
                {
                    var evaluation = DaqiqInlineMathEngine.Evaluate(editor.Text, false, 6, true, true);
                    // A failed evaluation swallows the key, shows the error, and leaves the editor
                    // focused with its text selected, so the navigation below does not run.
                    if (!evaluation.IsSuccess)
                    {
                        e.Handled = true;
                        ShowNotice(evaluation.ErrorMessage ?? DaqiqMessages.MathInvalidExpressionFix, MessageKind.Error);
                        editor.Focus();
                        editor.SelectAll();
                        return;
                    }

                    // A zero result empties the cell; any other result replaces the typed
                    // expression with its clean text. The text is written only when it differs, so
                    // the caret is not reset needlessly.
                    var normalizedText = evaluation.Value == 0m ? string.Empty : evaluation.CleanText;
                    if (!string.Equals(editor.Text, normalizedText, StringComparison.Ordinal))
                    {
                        editor.Text = normalizedText;
                        editor.SelectionStart = editor.Text.Length;
                        editor.SelectionLength = 0;
                    }

                    if (evaluation.Kind == DaqiqMathEvaluationKind.TrailingOperatorTrimmed
                        && !string.IsNullOrWhiteSpace(evaluation.WarningMessage))
                    {
                        ShowNotice(evaluation.WarningMessage, MessageKind.Warning);
                    }
                }
            }

            // The same key event then goes to grid navigation. F3, F5 and Ctrl+S are not handled
            // there and continue once evaluated.
            OnGridPreviewKeyDown(sender, e);
        }

        // ═══════════════════════════════════════════════════════════════════════
        // Keyboard navigation within grid (Excel-like)
        // ═══════════════════════════════════════════════════════════════════════

        private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Down move to the next editable row, and Up to the previous one, keeping
            // the current column.
            if (e.Key == Key.Return || e.Key == Key.Down)
            {
                e.Handled = true;
                MoveToAdjacentEditableRow(1);
                return;
            }

            if (e.Key == Key.Up)
            {
                e.Handled = true;
                MoveToAdjacentEditableRow(-1);
                return;
            }

            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                var backward = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                MoveCellFocus(backward ? -1 : 1);
                return;
            }

            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // Left and Right are intercepted only in direct-entry mode. Left steps +1 and
                // Right steps -1 in column display order.
                if (_isDirectEntryMode)
                {
                    e.Handled = true;
                    MoveToAdjacentColumn(e.Key == Key.Left ? 1 : -1);
                    return;
                }
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // The current column and row are read before cancelling, so focus can return to
                // the same cell once the edit is discarded.
                var editUnit = _grid.CurrentColumn;
                var editNode = _grid.CurrentItem as TreeJournalNode ?? _grid.SelectedItem as TreeJournalNode;
                _grid.CancelEdit(DataGridEditingUnit.Cell);
                _grid.CancelEdit(DataGridEditingUnit.Row);
                if (editNode != null && editUnit != null)
                {
                    FocusCell(editNode, editUnit);
                }
                return;
            }

            if (e.Key == Key.F9)
            {
                e.Handled = true;
                // The open edit is committed first so AutoBalanceNode sees the value just typed;
                // F8 does the same before CopyNotesFromAbove.
                _grid.CommitEdit(DataGridEditingUnit.Cell, true);
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                AutoBalanceNode();
                return;
            }

            if (e.Key == Key.F8)
            {
                e.Handled = true;
                _grid.CommitEdit(DataGridEditingUnit.Cell, true);
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                CopyNotesFromAbove();
                return;
            }
        }

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            // لا نتدخل عندما تكون الصندوقة النصية جاهزة للكتابة.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;

            var node = _grid.CurrentItem as TreeJournalNode ?? _grid.SelectedItem as TreeJournalNode;
            var column = _grid.CurrentColumn;

            // توسعة/طي حسابات رئيسية بمفتاح المسافة
            if (e.Key == Key.Space)
            {
                if (node != null && node.IsMainAccount && node.HasChildren)
                {
                    node.IsExpanded = !node.IsExpanded;
                    e.Handled = true;
                    return;
                }
                // Space on the cost-center cell of an editable leaf opens the grid's own editor
                // for that column.
                if (node != null && node.IsEditableLeaf && !_isReadOnlyMode && column == _colCostCenter)
                {
                    _grid.BeginEdit();
                    e.Handled = true;
                    return;
                }
            }

            // F2 on an editable leaf shows a lock notice in read-only mode. Otherwise it opens the
            // debit, credit or notes editor with all text selected, or the grid editor on cost
            // center.
            if (e.Key == Key.F2 && node != null && node.IsEditableLeaf)
            {
                if (_isReadOnlyMode)
                {
                    e.Handled = true;
                    ShowLockNotice();
                    return;
                }

                if (column == _colDebit || column == _colCredit || column == _colNotes)
                {
                    e.Handled = true;
                    BeginEditCell(node, column, replacementText: null, isDirectEntryMode: false);
                    return;
                }
                if (column == _colCostCenter)
                {
                    e.Handled = true;
                    _grid.BeginEdit();
                    return;
                }
            }

            if ((e.Key == Key.Delete || e.Key == Key.Back) && node != null && node.IsEditableLeaf && _isReadOnlyMode)
            {
                e.Handled = true;
                ShowLockNotice();
                return;
            }

            // Delete clears the value directly without opening an editor: amounts become zero,
            // notes empty and the cost center null.
            if (e.Key == Key.Delete && node != null && node.IsEditableLeaf && !_isReadOnlyMode)
            {
                if (column == _colDebit) { node.Debit = 0m; e.Handled = true; return; }
                if (column == _colCredit) { node.Credit = 0m; e.Handled = true; return; }
                if (column == _colNotes) { node.Notes = string.Empty; e.Handled = true; return; }
                if (column == _colCostCenter) { node.CostCenterId = null; e.Handled = true; return; }
            }

            if (e.Key == Key.Back && node != null && node.IsEditableLeaf && !_isReadOnlyMode)
            {
                // Backspace opens the editor with an empty preset, so the old text is replaced by
                // whatever is typed next.
                if (column == _colDebit || column == _colCredit || column == _colNotes)
                {
                    e.Handled = true;
                    BeginEditCell(node, column, replacementText: string.Empty, isDirectEntryMode: true);
                    return;
                }
            }

            // When no editor has focus, Enter moves to the next editable row from any column.
            if (e.Key == Key.Return && !e.Handled)
            {
                e.Handled = true;
                MoveToAdjacentEditableRow(+1);
                return;
            }

            if (e.Key == Key.Down)
            {
                // Up and Down are intercepted only on the four data columns; on other columns the
                // grid keeps its default movement.
                if (column == _colDebit || column == _colCredit || column == _colNotes || column == _colCostCenter)
                {
                    e.Handled = true;
                    MoveToAdjacentEditableRow(+1);
                    return;
                }
            }
            if (e.Key == Key.Up)
            {
                if (column == _colDebit || column == _colCredit || column == _colNotes || column == _colCostCenter)
                {
                    e.Handled = true;
                    MoveToAdjacentEditableRow(-1);
                    return;
                }
            }

            // Outside editors, Left and Right always move between columns, with the same direction
            // mapping as in direct-entry mode.
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                e.Handled = true;
                MoveToAdjacentColumn(e.Key == Key.Left ? +1 : -1);
                return;
            }
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                var back = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                MoveCellFocus(back ? -1 : +1);
                return;
            }

            // F9 and F8 skip the commit here because no editor has focus.
            if (e.Key == Key.F9)
            {
                e.Handled = true;
                AutoBalanceNode();
                return;
            }
            if (e.Key == Key.F8)
            {
                e.Handled = true;
                CopyNotesFromAbove();
                return;
            }
            if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                SplitSelectedNode();
                return;
            }
        }


        /// <summary>
        /// Any exception while reading the clipboard becomes an empty string, so Ctrl+V falls
        /// through to the normal paste path.
        /// </summary>
        private static string GetClipboardText()
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Keeps the current data column, or falls back to debit, commits any open edit, then scans
        /// in the delta direction past non-editable rows. Example: rows [main, leaf, main, leaf]
        /// with index 1 and delta +1 skip row 2 and focus row 3; if no editable row is found,
        /// nothing moves.
        /// </summary>
        private void MoveToAdjacentEditableRow(int delta)
        {
            if (_visibleNodes.Count == 0) return;
            var column = _grid.CurrentColumn ?? _colDebit;
            if (column != _colDebit && column != _colCredit && column != _colNotes && column != _colCostCenter)
                column = _colDebit;

            _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            var currentIndex = _grid.SelectedIndex;
            // When nothing is selected, the position comes from the current item; a current item
            // that is not visible gives -1.
            if (currentIndex < 0 && _grid.CurrentItem is TreeJournalNode currentNode)
                currentIndex = _visibleNodes.IndexOf(currentNode);

            for (int i = currentIndex + delta; i >= 0 && i < _visibleNodes.Count; i += delta)
            {
                if (_visibleNodes[i].IsEditableLeaf)
                {
                    FocusVisibleNode(i, column, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves through visible columns in display order and clamps at the ends without wrapping.
        /// Example: with 4 columns, index 3 and delta +1 gives Min(3, 4) = 3, so focus stays put.
        /// </summary>
        private void MoveToAdjacentColumn(int delta)
        {
            if (_visibleNodes.Count == 0) return;
            _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            var current = _grid.CurrentItem as TreeJournalNode
                          ?? _grid.SelectedItem as TreeJournalNode
                          ?? _visibleNodes[0];
            var columns = _grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            if (columns.Count == 0) return;

            // A null current column, or one not among the visible columns, restarts at the first
            // column, and with no current or selected row the first visible node is used.
            var currentColumnIndex = _grid.CurrentColumn != null ? columns.IndexOf(_grid.CurrentColumn) : -1;
            var nextColumnIndex = currentColumnIndex < 0 ? 0 : Math.Max(0, Math.Min(columns.Count - 1, currentColumnIndex + delta));
            FocusCell(current, columns[nextColumnIndex]);
        }
    }
}
