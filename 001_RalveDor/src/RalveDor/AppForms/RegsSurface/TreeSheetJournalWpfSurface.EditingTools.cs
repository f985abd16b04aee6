/*
 * Handles the editing side of a tree-shaped journal grid: keyboard movement between editable
 * cells, the running statistics and balance badge, quick edit tools (auto-balance, note copying,
 * split lines), clipboard paste, and Excel template export and import. Everything works on two
 * shared lists. _allNodes holds every account node in tree order, and _visibleNodes holds the rows
 * currently shown. Edits change nodes in _allNodes, then RefreshVisibleNodes rebuilds the shown
 * rows and _tracker.MarkDirty records unsaved changes. Paste and import both produce a
 * TreePasteResult that ApplyPasteResult writes into leaves before recomputing rollups. Every
 * editing tool returns early when _isReadOnlyMode is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.Services;
using RalveDor.Services.IDB;
using MySql.Data.MySqlClient;
using WF = System.Windows.Forms;
using static RalveDor.AppForms.RegsActionLogHelper;
using static RalveDor.Models.MelroliaModels.LogConstants;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        // ==========================================================
        // إدارة التركيز والتنقل بلوحة المفاتيح داخل DataGrid غير المحرر.
        // ==========================================================
        private void MoveCellFocus(int direction)
        {
            // Moves focus across the editable columns of editable leaf rows, wrapping to the next
            // or previous such row at either end. With no rows there is nothing to move to.
            if (_visibleNodes.Count == 0) return;

            // Both the cell and the row edit are committed first, so the value being typed reaches
            // the node before the current cell changes.
            _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            // The order of this array is the movement order: debit, credit, notes, cost center.
            // Null columns are dropped, so the index arithmetic below counts only existing
            // columns.
            var editableColumns = new[] { _colDebit, _colCredit, _colNotes, _colCostCenter }
                .Where(c => c != null)
                .ToList();
            if (editableColumns.Count == 0) return;

            // The row is resolved from the selected index first, then from the current item's
            // position in _visibleNodes, and finally falls back to row 0.
            int rowIndex = _grid.SelectedIndex;
            if (rowIndex < 0 && _grid.CurrentItem is TreeJournalNode currentNode)
                rowIndex = _visibleNodes.IndexOf(currentNode);
            if (rowIndex < 0) rowIndex = 0;

            // A current column outside the editable set gives -1. That restarts at the first
            // editable column (next = 0) whatever the direction.
            int colIndex = _grid.CurrentColumn != null
                ? editableColumns.IndexOf(_grid.CurrentColumn)
                : -1;
            int next = colIndex < 0 ? 0 : colIndex + direction;

            // For example, with four columns and direction +1, leaving cost center (index 3) gives
            // next = 4. Focus then goes to debit on the next editable leaf below, skipping
            // non-editable rows. If no such row exists, focus stays where it is.
            if (next >= editableColumns.Count)
            {
                int nextRow = rowIndex + 1;
                while (nextRow < _visibleNodes.Count && !_visibleNodes[nextRow].IsEditableLeaf) nextRow++;
                if (nextRow < _visibleNodes.Count) FocusVisibleNode(nextRow, editableColumns[0]);
                return;
            }

            // For example, direction -1 from debit (index 0) gives next = -1. Focus then lands on
            // the last editable column of the nearest editable leaf above.
            if (next < 0)
            {
                int prevRow = rowIndex - 1;
                while (prevRow >= 0 && !_visibleNodes[prevRow].IsEditableLeaf) prevRow--;
                if (prevRow >= 0) FocusVisibleNode(prevRow, editableColumns[editableColumns.Count - 1]);
                return;
            }

            // When the current row itself is not editable, the chosen column is kept and the row
            // steps one at a time in the direction until an editable leaf is found. A direction of
            // 0 counts as forward.
            if (!_visibleNodes[rowIndex].IsEditableLeaf)
            {
                int targetRow = rowIndex + (direction >= 0 ? 1 : -1);
                while (targetRow >= 0 && targetRow < _visibleNodes.Count && !_visibleNodes[targetRow].IsEditableLeaf)
                    targetRow += direction >= 0 ? 1 : -1;
                if (targetRow >= 0 && targetRow < _visibleNodes.Count) FocusVisibleNode(targetRow, editableColumns[next]);
                return;
            }

            FocusCell(_visibleNodes[rowIndex], editableColumns[next]);
        }

        private void FocusVisibleNode(int rowIndex, DataGridColumn column, bool beginEditUi = false)
        {
            // An out-of-range index is ignored, and a null column falls back to debit. With
            // beginEditUi set, the cell is opened for editing through BeginEditCell instead of
            // only receiving focus.
            if (rowIndex < 0 || rowIndex >= _visibleNodes.Count) return;
            TreeJournalNode node = _visibleNodes[rowIndex];
            if (beginEditUi)
            {
                BeginEditCell(node, column ?? _colDebit, null, false);
                return;
            }

            FocusCell(node, column ?? _colDebit);
        }
        private void FocusCell(TreeJournalNode target, DataGridColumn column)
        {
            if (target == null || column == null) return;

            // Selection, scrolling and CurrentCell are set before UpdateLayout, so the row and
            // cell containers can be generated before the lookup below.
            _grid.SelectedItem = target;
            _grid.ScrollIntoView(target, column);
            _grid.CurrentCell = new DataGridCellInfo(target, column);
            _grid.UpdateLayout();

            DataGridCell cell = FindCellContainer(target, column);
            if (cell != null)
            {
                cell.Focus();
                Keyboard.Focus(cell);
                return;
            }

            // If the container still does not exist, one retry runs at Loaded priority after the
            // pending layout. If that also finds nothing, focus is left unchanged and no message
            // is shown.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(() =>
                {
                    DataGridCell retryCell = FindCellContainer(target, column);
                    if (retryCell != null)
                    {
                        retryCell.Focus();
                        Keyboard.Focus(retryCell);
                    }
                }));
        }

        private DataGridCell FindCellContainer(TreeJournalNode target, DataGridColumn column)
        {
            if (target == null || column == null || _grid == null) return null;

            // ContainerFromItem gives no DataGridRow for rows that are not realized. In that case
            // no cell is returned.
            if (_grid.ItemContainerGenerator.ContainerFromItem(target) is DataGridRow row)
            {
                DataGridCellsPresenter presenter = FindVisualChild<DataGridCellsPresenter>(row);
                if (presenter == null)
                {
                    // Applying the row template builds the cells presenter when the row was
                    // generated but its template has not been applied yet.
                    row.ApplyTemplate();
                    presenter = FindVisualChild<DataGridCellsPresenter>(row);
                }
                if (presenter == null) return null;

                // Cell containers are looked up by the column's position in _grid.Columns. A
                // column that is not in the grid yields null.
                int columnIndex = _grid.Columns.IndexOf(column);
                if (columnIndex < 0) return null;

                DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
                if (cell == null)
                {
                    // A cell that is not generated yet gets a second lookup after the grid is
                    // asked to scroll to that column.
                    _grid.ScrollIntoView(row, column);
                    cell = presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// A depth-first, pre-order search that returns the first match in child order. A deep
        /// descendant of an early child wins over a later sibling. The parent itself is never
        /// tested.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) return typed;

                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        // ==========================================================
        // أدوات مساعدة للجدول والرصيد
        // ==========================================================
        private void SetAllExpanded(bool isExpanded)
        {
            // Expansion is set on every node that has children, and the visible rows are rebuilt
            // once at the end rather than once per node.
            foreach (var node in _allNodes)
                if (node.HasChildren) node.SetExpandedSilent(isExpanded);
            RefreshVisibleNodes();
        }

        private void ScheduleSearch()
        {
            // While the surface is initializing, no search is scheduled.
            if (_isInitializing) return;
            // إلغاء ثم ضبط من جديد → التنفيذ الفعلي بعد آخر ضربة.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void SetBalanceColumnsVisible(bool show)
        {
            // If either balance column is missing, nothing changes. Balances are fetched only the
            // first time the columns are shown; later shows reuse the values already loaded.
            if (_colCurrentBalance == null || _colAfterBalance == null) return;
            if (show && !_balancesLoadedOnce) LoadBalances();
            Visibility vis = show ? Visibility.Visible : Visibility.Collapsed;
            _colCurrentBalance.Visibility = vis;
            _colAfterBalance.Visibility = vis;
        }

        private void LoadBalances()
        {
            try
            {
                // The fiscal year comes from the picked journal date, or the current time if there
                // is none. A lookup result of zero or less falls back to the active fiscal year
                // setting. In edit mode the current header id is passed; otherwise 0 is passed.
                DateTime jDate = _dtDate != null ? (_dtDate.SelectedDate ?? DateTime.Now) : DateTime.Now;
                int fYearId = new FiscalYear().GetFiscalYearIdByDate(jDate);
                if (fYearId <= 0) fYearId = AppSettings2.Default.ActiveFiscalYearID;
                _treeService.PopulateLedgerBalances(_allNodes, fYearId, _isEditMode ? _regHeadId : 0);
                // The flag is set only after a successful load, so a failed load is tried again
                // the next time the columns are shown.
                _balancesLoadedOnce = true;
            }
            catch (Exception ex)
            {
                // A failure is logged at Info severity and reported as a warning notice. The
                // caller still makes the columns visible.
                MelroliaErrorHandling.LogNonCritical(ex, GetCurrentLineNumber(), MelroliaErrorCategory.Database, GetMethodName(), null, MelroliaErrorSeverity.Info);
                ShowNotice("تعذر جلب الأرصدة اللحظية. يمكن إعادة تحميلها لاحقاً من زر التحديث.", MessageKind.Warning);
            }
        }

        /// <summary>
        /// Each node calls this when one of its values changes (see ValueChangedCallback in
        /// CreateSplitClone). It is ignored during initialization, so loading values does not mark
        /// the journal dirty.
        /// </summary>
        private void OnNodeValueChanged(TreeJournalNode node)
        {
            if (_isInitializing) return;
            _tracker.MarkDirty();
            HideNotice();
            UpdateStatistics();
        }

        // تحديث لوحة الإحصاءات السفلية آنيّاً: عدّاد نشطة/مدخلة + حالة التوازن.
        private void UpdateStatistics()
        {
            // Every non-main node counts as a leaf. A leaf is affected when its debit or credit is
            // positive, and only affected leaves add to the totals.
            int totalLeaves = 0;
            int affectedLeaves = 0;
            decimal totalD = 0m;
            decimal totalC = 0m;
            foreach (var n in _allNodes)
            {
                if (n.IsMainAccount) continue;
                totalLeaves++;
                if (n.Debit > 0 || n.Credit > 0)
                {
                    affectedLeaves++;
                    totalD += n.Debit;
                    totalC += n.Credit;
                }
            }

            if (_lblTreeStatsBadge != null)
                _lblTreeStatsBadge.Text = $"نشطة: {totalLeaves} · مُظهَر: {_visibleNodes.Count}";
            if (_chkAffectedOnly != null)
                _chkAffectedOnly.Content = $"المدخلة فقط ({affectedLeaves})";
            if (_lblAffectedCount != null) _lblAffectedCount.Text = affectedLeaves.ToString();
            if (_lblTotalDebit != null) _lblTotalDebit.Text = "مدين: " + FormatAmount(totalD);
            if (_lblTotalCredit != null) _lblTotalCredit.Text = "دائن: " + FormatAmount(totalC);

            if (_pillBalanceState != null && _lblBalanceState != null)
            {
                // There are four states. "Empty" means no affected leaves. "Balanced" means a
                // difference within 0.0005 with at least two affected leaves. "Fewer than two
                // sides" means a balanced total from a single line, such as one line with debit
                // 100 and credit 100. Otherwise the journal is unbalanced, and the larger side is
                // named: debit 150 against credit 100 shows a difference of 50 on the debit side.
                decimal delta = Math.Abs(totalD - totalC);
                if (affectedLeaves == 0)
                {
                    _pillBalanceState.Background   = new SolidColorBrush(Color.FromRgb(241, 245, 249));
                    _lblBalanceState.Foreground    = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                    _lblBalanceState.Text          = "الصفقة فارغة";
                }
                else if (delta <= 0.0005m && affectedLeaves >= 2)
                {
                    _pillBalanceState.Background   = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                    _lblBalanceState.Foreground    = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                    _lblBalanceState.Text          = "متوازنة ✓";
                }
                else if (delta <= 0.0005m && affectedLeaves < 2)
                {
                    _pillBalanceState.Background   = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                    _lblBalanceState.Foreground    = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    _lblBalanceState.Text          = "أقل من طرفين";
                }
                else
                {
                    string dir = totalD > totalC ? "مدين" : "دائن";
                    _pillBalanceState.Background   = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    _lblBalanceState.Foreground    = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                    _lblBalanceState.Text          = "غير متوازنة: الفرق " + FormatAmount(delta) + " في جانب " + dir;
                }
            }
        }

        // منسّق محلي: 0 عشريّة → بلا نقاط عشريّة، وإلا ثنتان فقط.
        // لا يعتمد على مساعد خارجي.
        private static string FormatAmount(decimal value)
        {
            // The N0 and N2 formats use invariant culture, so grouping is always a comma and the
            // decimal mark a dot. For example, 1234.5 becomes "1,234.50" and 1234 becomes "1,234".
            return value != decimal.Truncate(value)
                ? value.ToString("N2", CultureInfo.InvariantCulture)
                : value.ToString("N0", CultureInfo.InvariantCulture);
        }

        // ==========================================================
        // أدوات سريعة للتحرير
        // ==========================================================
        private void AutoBalanceNode()
        {
            // Assigns the selected leaf the amount that balances all other non-main nodes. The
            // leaf's own current amounts are left out of the sums. The pending edit is committed
            // first so those sums include it.
            if (_isReadOnlyMode) { ShowLockNotice(); return; }
            _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            // Only a selected non-main row can be balanced. Anything else shows a warning naming
            // the shortcut.
            if (!(_grid.SelectedItem is TreeJournalNode target) || target.IsMainAccount)
            {
                ShowNotice("حدّد حساباً فرعياً من الشجرة أولاً، ثم اضغط المعادلة أو Ctrl+Shift+B.", MessageKind.Warning);
                return;
            }

            decimal othersD = 0m;
            decimal othersC = 0m;
            foreach (TreeJournalNode n in _allNodes)
            {
                if (n.IsMainAccount || ReferenceEquals(n, target)) continue;
                othersD += n.Debit;
                othersC += n.Credit;
            }

            // For example, others total debit 500 and credit 300. That gives delta = 200, so the
            // target's credit is set to 200. A negative delta sets the debit instead. Only one
            // side of the target is assigned; its other side keeps its value.
            decimal delta = othersD - othersC;
            // A difference within 0.0005 counts as already balanced, and the target is not
            // touched.
            if (Math.Abs(delta) <= 0.0005m)
            {
                ShowNotice("العناصر الأخرى متوازنة بالفعل.", MessageKind.Warning);
                return;
            }

            if (delta > 0) target.Credit = delta;
            else target.Debit = Math.Abs(delta);

            ShowNotice("✓ موازنة: دائن " + FormatAmount(Math.Abs(delta)) + " لـ " + target.AccountName, MessageKind.Success);
        }

        private void CopyNotesFromAbove()
        {
            if (_isReadOnlyMode) { ShowLockNotice(); return; }
            // Only a selected non-main row can receive a note. Nothing happens otherwise, and no
            // notice is shown.
            if (!(_grid.SelectedItem is TreeJournalNode target) || target.IsMainAccount) return;

            // Walks up the visible rows to the nearest non-main row with a non-blank note. If
            // there is none, it falls back to the general notes box. If both are blank, nothing
            // changes and no notice appears.
            int selectedIndex = _visibleNodes.IndexOf(target);
            for (int index = selectedIndex - 1; index >= 0; index--)
            {
                TreeJournalNode source = _visibleNodes[index];
                if (!source.IsMainAccount && !string.IsNullOrWhiteSpace(source.Notes))
                {
                    target.Notes = source.Notes;
                    ShowNotice("تم نسخ ملاحظة السطر الأعلى.", MessageKind.Success);
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(_txtNotes.Text))
            {
                target.Notes = _txtNotes.Text.Trim();
                ShowNotice("تم نسخ ملاحظة الحركة العامة.", MessageKind.Success);
            }
        }

        private void ApplyNotesToAffected()
        {
            if (_isReadOnlyMode) { ShowLockNotice(); return; }
            // The general note is trimmed, and a blank note stops with a warning before any node
            // is changed.
            string note = (_txtNotes.Text ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(note))
            {
                ShowNotice("اكتب الملاحظة العامة أولاً، ثم اضغط نسخ للفراغ.", MessageKind.Warning);
                return;
            }

            int changed = 0;
            foreach (TreeJournalNode node in _allNodes)
            {
                // Only nodes flagged IsAffected and with blank notes are filled. Existing notes
                // are never overwritten.
                if (!node.IsAffected) continue;
                if (!String.IsNullOrWhiteSpace(node.Notes)) continue;
                node.Notes = note;
                changed++;
            }

            ShowNotice(changed > 0 ? $"تم لصق الملاحظة العامة في {changed} سطر فارغ." : "لا توجد أسطر فارغة لتعبئتها.",
                  changed > 0 ? MessageKind.Success : MessageKind.Warning);
        }

        private void SplitSelectedNode()
        {
            if (_isReadOnlyMode) { ShowLockNotice(); return; }
            if (!(_grid.SelectedItem is TreeJournalNode target) || target.IsMainAccount)
            {
                ShowNotice("حدّد حساباً فرعياً أولاً ثم اضغط Ctrl+Shift+N.", MessageKind.Warning);
                return;
            }

            // The new clone is placed in _allNodes. After the rebuild, it is located among the
            // shown rows; if a filter hides it, the index is -1 and focus does not move.
            TreeJournalNode clone = CreateSplitClone(target);
            RefreshVisibleNodes();
            int index = _visibleNodes.IndexOf(clone);
            if (index >= 0) FocusVisibleNode(index, _colDebit, false);
            _tracker.MarkDirty();

            ShowNotice("تمت إضافة سطر مقسم جديد للحساب " + target.AccountName + ".", MessageKind.Success);
        }

        private TreeJournalNode CreateSplitClone(TreeJournalNode source)
        {
            // The clone copies the source's account identity and tree position but starts with no
            // amounts, notes or cost center. It is forced to be a non-main split clone, and its
            // callbacks point at this surface's handlers.
            var clone = new TreeJournalNode
            {
                AccountId = source.AccountId,
                AccountCode = source.AccountCode,
                AccountName = source.AccountName,
                ParentAccountId = source.ParentAccountId,
                Parent = source.Parent,
                Level = source.Level,
                IsMainAccount = false,
                AccountType = source.AccountType,
                DMType = source.DMType,
                CategoryName = source.CategoryName,
                UasFamily = source.UasFamily,
                IsFamilyHidden = source.IsFamilyHidden,
                IsSplitClone = true,
                NormalizedSearchText = source.NormalizedSearchText,
                ValueChangedCallback = OnNodeValueChanged,
                InvalidFormulaCallback = ShowNodeWarningText,
                FormulaFeedbackCallback = ShowNodeNoticeText,
                CostCenterLabelResolver = GetCostCenterLabel
            };

            // The clone is added to the same parent's children list. A source without a parent
            // gets no such entry.
            source.Parent?.Children.Add(clone);

            // The clone goes after the source and after any clones of the same account that
            // directly follow it, so clones stay together in creation order. For example, a source
            // at 10 with clones at 11 and 12 puts the new clone at 13.
            int sourceIndex = _allNodes.IndexOf(source);
            int insertIndex = sourceIndex;
            while (insertIndex + 1 < _allNodes.Count &&
                   _allNodes[insertIndex + 1].AccountId == source.AccountId &&
                   _allNodes[insertIndex + 1].IsSplitClone)
            {
                insertIndex++;
            }

            // Math.Min keeps the insertion index within the list's count.
            _allNodes.Insert(Math.Min(_allNodes.Count, insertIndex + 1), clone);
            return clone;
        }
        private void RemoveSplitClone(object sender, RoutedEventArgs e)
        {
            if (_isReadOnlyMode) return;
            // Only split clones can be removed this way. Their amounts are zeroed through the node
            // setters before the node is detached from its parent and from _allNodes. Marking the
            // event handled stops it from routing further.
            if ((sender as FrameworkElement)?.DataContext is TreeJournalNode node && node.IsSplitClone)
            {
                node.Debit = 0;
                node.Credit = 0;
                node.Parent?.Children.Remove(node);
                _allNodes.Remove(node);
                RefreshVisibleNodes();
                _tracker.MarkDirty();
                e.Handled = true;
            }
        }

        // ==========================================================
        // لصق النسخ من إكسيل
        // ==========================================================
        private void PasteFromClipboard()
        {
            if (_isReadOnlyMode) { ShowLockNotice(); return; }

            string clipboardText;
            // Any exception from clipboard access is reported as an error notice instead of
            // propagating.
            try { clipboardText = Clipboard.ContainsText() ? Clipboard.GetText() : String.Empty; }
            catch (Exception) { ShowNotice("تعذر قراءة الحافظة في هذا الجهاز. انسخ النص مرة أخرى ثم جرّب.", MessageKind.Error); return; }

            if (String.IsNullOrWhiteSpace(clipboardText))
            {
                ShowNotice("الحافظة فارغة. انسخ أسطر الحسابات من إكسيل أو الجدول ثم اضغط Ctrl+V.", MessageKind.Warning);
                return;
            }

            // Clipboard text is matched against all nodes and the cost center lookup. When nothing
            // matches, at most the first five unmatched tokens are listed, and no node changes.
            TreePasteResult result = TreeSheetJournalService.ParseClipboardPaste(clipboardText, _allNodes, _dtCostCentersLookup);
            if (result.MatchedLines.Count == 0)
            {
                string unmatched = result.UnmatchedTokens.Count > 0
                    ? "تعذّر العثور على الحسابات: " + String.Join("، ", result.UnmatchedTokens.Take(5))
                    : "لم يتم العثور على أي بنود مطابقة.";
                ShowNotice("لا يمكن لصق النسخ: " + unmatched, MessageKind.Warning);
                return;
            }

            ApplyPasteResult(result, "تم لصق البنود من الحافظة");
        }

        private void ApplyPasteResult(TreePasteResult result, string headline)
        {
            // touched holds the leaves already written during this pass. The first line for a leaf
            // overwrites its amounts, notes and cost center.
            var touched = new HashSet<TreeJournalNode>();
            foreach (TreePasteLine line in result.MatchedLines)
            {
                // EnsureCostCenterName is called for each line's cost center before that line is
                // applied.
                EnsureCostCenterName(line.CostCenterId);
                TreeJournalNode leaf = line.MatchedLeaf;
                if (!touched.Add(leaf))
                {
                    // A repeat line with the same cost center is merged into one net amount on a
                    // single side. For example, a leaf at debit 100 plus a line with credit 30
                    // nets to 70, stored as debit 70 and credit 0. The leaf keeps its note unless
                    // that note is blank.
                    if (leaf.CostCenterId == line.CostCenterId)
                    {
                        decimal resultVal = leaf.Debit - leaf.Credit + (line.Debit - line.Credit);
                        leaf.AssignAmountsSilently(
                            resultVal > 0 ? resultVal : 0,
                            resultVal < 0 ? Math.Abs(resultVal) : 0,
                            String.IsNullOrWhiteSpace(leaf.Notes) ? line.Notes : leaf.Notes,
                            leaf.CostCenterId);
                        continue;
                    }
                    else
                    {
                        // A repeat line with a different cost center is written to a new split
                        // clone of the matched leaf.
                        leaf = CreateSplitClone(line.MatchedLeaf);
                    }
                }

                leaf.AssignAmountsSilently(
                    line.Debit,
                    line.Credit,
                    line.Notes,
                    line.CostCenterId);
                // The written leaf's ancestors are expanded so the leaf can be shown in the grid.
                ExpandAncestors(leaf);
            }

            // Rollups are recomputed once after all lines are applied, and then the shown rows are
            // rebuilt.
            TreeSheetJournalService.RecomputeAllRollups(_allNodes);
            RefreshVisibleNodes();
            _tracker.MarkDirty();

            var sb = new StringBuilder();
            // The summary counts matched lines, skipped main accounts, unmatched tokens (at most
            // four are listed) and lines with invalid amounts. It is a warning only when there are
            // unmatched tokens or invalid amounts; skipped main accounts alone still give success.
            sb.Append($"{headline} ({result.MatchedLines.Count} بند).  ");
            if (result.SkippedMainAccounts.Count > 0)
                sb.Append(" • تم تجاوز " + result.SkippedMainAccounts.Count + " حسابَ منصب.  ");
            if (result.UnmatchedTokens.Count > 0)
                sb.Append(" • تعذّر مطابقة " + result.UnmatchedTokens.Count + ": " + String.Join("، ", result.UnmatchedTokens.Take(4)));
            if (result.InvalidAmountLines.Count > 0)
                sb.Append(" • مبالغ غير صالحة في " + result.InvalidAmountLines.Count + " سطر(اً).");

            ShowNotice(sb.ToString(),
                  result.UnmatchedTokens.Count > 0 || result.InvalidAmountLines.Count > 0
                    ? MessageKind.Warning
                    : MessageKind.Success);
        }

        // ==========================================================
        // قالب التصدير
        // ==========================================================
        private void ExportToExcel()
        {
            // Export requires a permission record whose CanExport is set.
            if (_permissionRecord == null || !_permissionRecord.CanExport)
            {
                ShowNotice("لا يملك المستخدم صلاحية التصدير.", MessageKind.Error);
                return;
            }

            try
            {
                string companyName = (AppSettings2.Default.ComName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(companyName)) companyName = "نظام المحاسبة";

                // Any failure while reading the fiscal year name is swallowed, so the export
                // continues with empty year text.
                string fiscalYearText = string.Empty;
                try
                {
                    if (AppSettings2.Default.ActiveFiscalYearID > 0)
                    {
                        var fyName = new DatabaseAccess().ExecuteScalar(
                            "SELECT f_name FROM fiscal_years WHERE f_id = @id LIMIT 1",
                            new MySqlParameter("@id", MySqlDbType.Int32) { Value = AppSettings2.Default.ActiveFiscalYearID });
                        if (fyName != null && fyName != DBNull.Value)
                            fiscalYearText = Convert.ToString(fyName).Trim();
                    }
                }
                catch { }

                // Removes the characters that Windows file names cannot contain and turns spaces
                // into underscores. For example, "Blue Sky" becomes "Blue_Sky", giving a default
                // file name of Melrolia_Blue_Sky_ followed by the current time as yyyyMMdd_HHmm.
                // If nothing is left, "schedule" is used.
                string safeCompany = string.Concat((companyName ?? string.Empty).Where(ch => ch != '\\' && ch != '/' && ch != ':' && ch != '*' && ch != '?' && ch != '"' && ch != '<' && ch != '>' && ch != '|')).Replace(' ', '_');
                if (string.IsNullOrWhiteSpace(safeCompany)) safeCompany = "schedule";

                string currency = _cboCurrency?.Text;
                bool hideMain = _chkHideMain?.IsChecked == true;
                bool showBalances = _chkShowBalances?.IsChecked == true;
                // When the balances checkbox is ticked, balances are loaded before the export if
                // they have not been loaded yet.
                if (showBalances && !_balancesLoadedOnce) LoadBalances();

                var server = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "حفظ الصفقة كقالب إكسيل وطني",
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = String.Format("Melrolia_{0}_{1:yyyyMMdd_HHmm}", safeCompany, DateTime.Now)
                };

                // Cancelling the dialog, or returning an empty file name, ends quietly with no
                // notice.
                if (server.ShowDialog() != true || String.IsNullOrWhiteSpace(server.FileName)) return;

                // The count returned by the template writer is the number of lines reported in the
                // confirmation below.
                int count = TreeSheetJournalExcelService.ExportTemplate(
                    new TreeJournalTemplateOptions
                    {
                        OutputPath = server.FileName,
                        CompanyName = companyName,
                        FiscalYearText = fiscalYearText,
                        CurrencyName = currency,
                        LeafAccountsOnly = hideMain,
                        IncludeCurrentBalances = showBalances
                    },
                    _allNodes,
                    _dtCostCentersLookup);

                if (MelroliaDialogs.Confirm(this, "تم التصدير", $"تم تجهيز {count} بند.\n\nهل تريد فتح الملف الآن؟", "فتح", "لاحقاً", false, false))
                {
                    // The file is opened through the shell. If that fails, the saved path is shown
                    // as a success notice instead.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(server.FileName) { UseShellExecute = true }); }
                    catch { ShowNotice("تم الحفظ في: " + server.FileName, MessageKind.Success); }
                }
                else
                {
                    ShowNotice($"تم تجهيز {count} بند وحفظ الملف. يمكنك تعبئته ثم استيراده من 'تصدير الإكسيل والأعمدة' ← 'استيراد قالب وطني'.", MessageKind.Success);
                }
            }
            catch (Exception ex)
            {
                // Any failure during the export is logged and then shown in an error dialog with
                // the exception details.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "", GetMethodName(), null, "تعذر تصدير الصفقة", null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "تعذر تصدير الصفقة", "تعذر تصدير الصفقة، يرجى__ابلاغ_اشراف_المنصة", "رسالة الخطأ التقنية.", ex);
            }
        }

        // ==========================================================
        // استيراد قالب وطني
        // ==========================================================
        private void ImportFromExcel()
        {
            // In read-only mode the import returns with no notice.
            if (_isReadOnlyMode) return;
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "اختر قالب الصفقة الوطنية",
                    Filter = "Excel Files (*.xlsx)|*.xlsx"
                };

                if (dlg.ShowDialog() != true || String.IsNullOrWhiteSpace(dlg.FileName)) return;

                TreePasteResult result = TreeSheetJournalExcelService.ImportTemplateFile(
                    dlg.FileName, _allNodes, _dtCostCentersLookup);

                // When the file matches nothing, a warning lists at most six unmatched tokens and
                // the journal is left unchanged.
                if (result.MatchedLines.Count == 0)
                {
                    string reason = result.UnmatchedTokens.Count > 0
                        ? "تعذّر العثور على الحسابات: " + String.Join("، ", result.UnmatchedTokens.Take(6))
                        : "لم يتم العثور على أي بنود مطابقة.";
                    MelroliaDialogs.Warn(this, "استيراد القالب", reason, null);
                    return;
                }

                // The question is asked only when some node is already affected. Choosing to clear
                // removes every split clone, taking a ToList snapshot because _allNodes changes
                // inside the loop, and resets the amounts, notes and cost center of every non-main
                // node. Choosing to keep leaves the values in place for ApplyPasteResult, where
                // the first line for each leaf overwrites it.
                if (_allNodes.Any(n => n.IsAffected) && MelroliaDialogs.Confirm(this, "تحذير", "تحتوي الصفقة على مبالغ مدخلة. هل ترغب في مسح جميع المبالغ والملاحظات ومراكز التكلفة وحذف النسخ المقسّمة قبل استيراد القالب؟", "مسح الكل", "إبقاء", false, false))
                {
                    foreach (var node in _allNodes.Where(n => n.IsSplitClone).ToList())
                    {
                        node.Parent?.Children.Remove(node);
                        _allNodes.Remove(node);
                    }
                    foreach (var node in _allNodes.Where(n => !n.IsMainAccount))
                    {
                        node.AssignAmountsSilently(0, 0, string.Empty, null);
                    }
                }

                ApplyPasteResult(result, "تم استيراد قالب الصفقة");
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "", GetMethodName(), null, "تعذر استيراد قالب الصفقة", null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "تعذر استيراد قالب الصفقة", "تعذر استيراد القالب، يرجى__ابلاغ_اشراف_المنصة", "رسالة الخطأ التقنية.", ex);
            }
        }

        private void ShowGuide()
        {
            // The guide offers the template export action only when the surface is not read-only.
            MelroliaScreenGuideWindow.ShowForKey(
                "TreeSheetJournal",
                this,
                null,
                null,
                !_isReadOnlyMode ? "نموذج الجدول الورقي" : null,
                !_isReadOnlyMode ? new Action(ExportToExcel) : null,
                null,
                null);
        }
    }
}
