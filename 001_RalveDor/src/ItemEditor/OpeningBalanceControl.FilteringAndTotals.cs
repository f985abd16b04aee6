/*
 * Turns a loaded accounts table into an indented, ordered opening-balance grid, keeps the status
 * card, banners and command buttons in step with the loaded year's state, builds the DataView row
 * filter from the filter controls, and recomputes debit and credit totals plus the live
 * pre-closing profit summary. PrepareBalanceRows adds the Selected, Category, Debit, Credit and
 * Balance columns that the filter, totals and click code later read. RecalculateTotals stores the
 * rounded debit minus credit in _difference, and UpdateButtonStates reads it to decide whether
 * approval is allowed. ScheduleTotalsRefresh uses _totalsPending to fold many requests into one
 * background dispatcher callback. Most decisions branch on the shared fields _state, _rows, _view,
 * _loadedYear and _busy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppReports.Common;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using Localization2;
using static RalveDor.AppForms.WpfNative.FormKit;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        #region Grid building

        /// <summary>إضافة أعمدة العرض وبناء تسلسل الشجرة بمكدس صريح ثم تعبئة القيم</summary>
        /// <remarks>
        /// التمشي بمكدس صريح (لا استدعاءات عودية)، وكل صف يُزار مرة واحدة فقط،
        /// فلا تؤدي حلقة أبوية في المخطط إلى تكرار بلا نهاية.
        /// </remarks>
        private static void PrepareBalanceRows(DataTable dt)
        {
            // Nine display columns are appended to the incoming table. DataTable.Columns.Add
            // throws when a column with the same name already exists, so a table can go through
            // this method only once.
            dt.Columns.Add(UiStrings.SelectedColumn(), typeof(bool));
            dt.Columns.Add(UiStrings.AffectedColumn(), typeof(bool));
            dt.Columns.Add(UiStrings.CategoryColumn(), typeof(string));
            dt.Columns.Add(UiStrings.ClassLabelColumn(), typeof(string));
            dt.Columns.Add(UiStrings.DisplayNameColumn(), typeof(string));
            dt.Columns.Add(UiStrings.OrderColumn(), typeof(int));
            dt.Columns.Add(UiStrings.DebitColumn(), typeof(decimal));
            dt.Columns.Add(UiStrings.CreditColumn(), typeof(decimal));
            dt.Columns.Add(UiStrings.BalanceColumn(), typeof(decimal));

            // Only rows with a positive id are indexed, and for a duplicated id the first row
            // wins. A row with id zero or a missing id is never indexed, so no other row can name
            // it as its parent.
            var rowById = new Dictionary<int, DataRow>();
            foreach (DataRow row in dt.Rows)
            {
                int id = SafeInt(row, UiStrings.IdColumn(), 0);
                if (id > 0 && !rowById.ContainsKey(id))
                {
                    rowById.Add(id, row);
                }
            }
            var childrenByParent = new Dictionary<int, List<DataRow>>();
            var roots = new List<DataRow>();
            foreach (DataRow row in dt.Rows)
            {
                int id = SafeInt(row, UiStrings.IdColumn(), 0);
                int parent = SafeInt(row, UiStrings.ParentIdColumn(), 0);
                // A row becomes a child only when its parent id is positive, differs from its own
                // id and matches an indexed row. Otherwise it is a root. For example, row 7 with
                // parent 7, or with parent 99 when 99 is absent, becomes a root.
                if (parent > 0 && parent != id && rowById.ContainsKey(parent))
                {
                    if (!childrenByParent.TryGetValue(parent, out List<DataRow> kids))
                    {
                        kids = new List<DataRow>();
                        childrenByParent.Add(parent, kids);
                    }
                    kids.Add(row);
                }
                else
                {
                    roots.Add(row);
                }
            }
            // Rows are ordered first by the service's rank of their account type. Next comes the
            // account code, falling back to the account number when the trimmed code is blank,
            // with the name appended and compared ordinally ignoring case. The id is the last
            // tiebreak, so equal keys still give a fixed order.
            Comparison<DataRow> bySort = (a, b) =>
            {
                int ra = OpeningBalanceJournalService.OrderedRepresentativeRank(SafeStr(a, UiStrings.AccountTypeColumn(), UiStrings.EmptyValueText()));
                int rb = OpeningBalanceJournalService.OrderedRepresentativeRank(SafeStr(b, UiStrings.AccountTypeColumn(), UiStrings.EmptyValueText()));
                if (ra != rb)
                {
                    return ra.CompareTo(rb);
                }
                string ca = SafeStr(a, UiStrings.AccountCodeColumn(), UiStrings.EmptyValueText()).Trim();
                if (ca.Length == 0) ca = SafeStr(a, UiStrings.AccountNumberColumn(), UiStrings.EmptyValueText());
                string cb = SafeStr(b, UiStrings.AccountCodeColumn(), UiStrings.EmptyValueText()).Trim();
                if (cb.Length == 0) cb = SafeStr(b, UiStrings.AccountNumberColumn(), UiStrings.EmptyValueText());
                int cmp = string.Compare(
                    ca + SafeStr(a, UiStrings.NameColumn(), UiStrings.EmptyValueText()),
                    cb + SafeStr(b, UiStrings.NameColumn(), UiStrings.EmptyValueText()),
                    StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
                return SafeInt(a, UiStrings.IdColumn(), 0).CompareTo(SafeInt(b, UiStrings.IdColumn(), 0));
            };
            roots.Sort(bySort);
            foreach (List<DataRow> kids in childrenByParent.Values)
            {
                kids.Sort(bySort);
            }

            var levels = new Dictionary<DataRow, int>();
            int seq = 0;
            var stack = new Stack<KeyValuePair<DataRow, int>>();
            // Roots are pushed in reverse so the first sorted root pops first. Children are pushed
            // the same way further down, which gives a depth-first pre-order numbering. For roots
            // A and B, where A has child A1, the order is A=0, A1=1, B=2, with A1 at level 1.
            for (int i = roots.Count - 1; i >= 0; i--)
            {
                stack.Push(new KeyValuePair<DataRow, int>(roots[i], 0));
            }
            while (stack.Count > 0)
            {
                KeyValuePair<DataRow, int> cur = stack.Pop();
                // Two rows that share an id both look up the same children list, so a child can be
                // pushed twice. This check numbers each row only once.
                if (levels.ContainsKey(cur.Key))
                {
                    continue;
                }
                levels.Add(cur.Key, cur.Value);
                cur.Key[UiStrings.OrderColumn()] = seq++;
                if (childrenByParent.TryGetValue(SafeInt(cur.Key, UiStrings.IdColumn(), 0), out List<DataRow> kids))
                {
                    for (int i = kids.Count - 1; i >= 0; i--)
                    {
                        stack.Push(new KeyValuePair<DataRow, int>(kids[i], cur.Value + 1));
                    }
                }
            }

            // حماية ٢: أي صف لم يصل من السلسلة الأبوية (يتيم) يُعامل كجذر.
            List<DataRow> orphans = dt.Rows.Cast<DataRow>().Where(r => !levels.ContainsKey(r)).ToList();
            // A row is left unreached when its parent chain loops, for example A's parent is B and
            // B's parent is A, since neither row is a root. Such rows are sorted and numbered
            // after the whole tree.
            orphans.Sort(bySort);
            foreach (DataRow row in orphans)
            {
                levels.Add(row, 0);
                row[UiStrings.OrderColumn()] = seq++;
            }

            foreach (DataRow r in dt.Rows)
            {
                // An account type the service does not recognise is filed under the unclassified
                // key, and MapAccountTypeLabel then gives it the unclassified label.
                string atype = SafeStr(r, UiStrings.AccountTypeColumn(), UiStrings.EmptyValueText()).Trim();
                string cat = OpeningBalanceJournalService.IsKnownAccountType(atype)
                    ? atype : UiStrings.UnclassifiedTypeKey();
                // A null manual balance counts as zero. The raw account type, not the category, is
                // passed to the service, which splits the signed amount into the Debit and Credit
                // columns. The Balance column keeps the signed manual amount unchanged.
                decimal debit = r[UiStrings.ManualBalanceColumn()] == DBNull.Value
                    ? 0M
                    : Convert.ToDecimal(r[UiStrings.ManualBalanceColumn()], CultureInfo.InvariantCulture);
                decimal balDc, creditOut;
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(atype, debit, out balDc, out creditOut);
                // Selected is true when Locked is nonzero, and Affected is true when ReadOnly is
                // nonzero. RecalculateTotals and UpdateRowCount skip rows whose Selected value is
                // true.
                r[UiStrings.SelectedColumn()] = ToInt64Value(r[UiStrings.LockedColumn()]) != 0L;
                r[UiStrings.AffectedColumn()] = ToInt64Value(r[UiStrings.ReadOnlyColumn()]) != 0L;
                r[UiStrings.CategoryColumn()] = cat;
                r[UiStrings.ClassLabelColumn()] = MapAccountTypeLabel(cat);
                // The name is indented four spaces per tree level, capped at level 12. Level 2
                // gets 8 spaces, and any level of 12 or more gets 48.
                r[UiStrings.DisplayNameColumn()] = new string(' ', Math.Min(levels[r], 12) * 4) + SafeStr(r, UiStrings.NameColumn(), UiStrings.EmptyValueText());
                r[UiStrings.DebitColumn()] = balDc;
                r[UiStrings.CreditColumn()] = creditOut;
                r[UiStrings.BalanceColumn()] = debit;
            }
            // AcceptChanges marks every row Unchanged, so the columns filled above carry no
            // pending-modification state.
            dt.AcceptChanges();
        }

        /// <summary>أحدث تاريخ من أي صف؛ الصفوف بلا تاريخ تُتجاهل</summary>
        private static DateTime? GetLatestRowDate(DataTable table)
        {
            // Returns null when no row has a date. Because .Date drops the time of day, rows are
            // compared by calendar day only.
            DateTime? best = null;
            foreach (DataRow r in table.Rows)
            {
                object raw = r[UiStrings.AsOfDateColumn()];
                if (raw == null || raw == DBNull.Value)
                {
                    continue;
                }
                DateTime d = Convert.ToDateTime(raw, CultureInfo.InvariantCulture).Date;
                if (!best.HasValue || d > best.Value)
                {
                    best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Any key outside the six known types, including the unclassified key itself, gets the
        /// unclassified label.
        /// </summary>
        private static string MapAccountTypeLabel(string accountTypeKey)
        {
            if (accountTypeKey == UiStrings.AssetTypeKey()) return UiStrings.AssetLabel();
            if (accountTypeKey == UiStrings.LiabilityTypeKey()) return UiStrings.LiabilityLabel();
            if (accountTypeKey == UiStrings.EquityTypeKey()) return UiStrings.EquityLabel();
            if (accountTypeKey == UiStrings.RevenueTypeKey()) return UiStrings.RevenueLabel();
            if (accountTypeKey == UiStrings.ExpenseTypeKey()) return UiStrings.ExpenseLabel();
            if (accountTypeKey == UiStrings.OtherTypeKey()) return UiStrings.OtherLabel();
            return UiStrings.UnclassifiedLabel();
        }

        #endregion

        #region Status / state

        private void SetStatus(string message, MessageSeverity severity)
        {
            // A null message is shown as empty. Info and any severity other than Warning or Error
            // use the soft info brushes.
            _statusText.Text = message ?? string.Empty;
            switch (severity)
            {
                case MessageSeverity.Warning:
                    _statusCard.Background = WarnBack;
                    _statusCard.BorderBrush = WarnBorder;
                    _statusText.Foreground = WarnText;
                    break;
                case MessageSeverity.Error:
                    _statusCard.Background = ErrorBack;
                    _statusCard.BorderBrush = ErrorBorder;
                    _statusText.Foreground = ErrorText;
                    break;
                default:
                    _statusCard.Background = SoftInfoBrush();
                    _statusCard.BorderBrush = SoftInfoBorderBrush();
                    _statusText.Foreground = TextBrush();
                    break;
            }
        }

        /// <summary>تحديث رسالة الحالة واللافتات والأزرار حسب حالة السنة المحمّلة</summary>
        private void UpdateBanners()
        {
            // Does nothing until a year's state has been loaded.
            if (_state == null)
            {
                return;
            }
            string statusMessage = _state.StatusText ?? string.Empty;
            // Permission is missing when the year can be edited but the user has no save right. In
            // that case a line is added to the message and the card is raised to a warning.
            bool missingPermission = !_state.IsReadOnly && !CanSave;
            if (missingPermission)
            {
                statusMessage = statusMessage + newLine + UiStrings.MissingSavePermissionText();
            }
            SetStatus(statusMessage, _state.IsReadOnly || missingPermission ? MessageSeverity.Warning : MessageSeverity.Info);
            if (_companyScopeBanner != null)
            {
                // The company-scope banner shows only when a cost center is chosen (id above zero)
                // and the session is pre-closing, either by mode or because the year is a summary
                // pre-closing year. The transfer button also needs drafts stored on the session
                // center, a writable year and the save right.
                bool sessionPreClosing = _centerId > 0 && (IsPreClosingMode || _state.IsSummaryPreClosingYear);
                _companyScopeBanner.Visibility = sessionPreClosing ? Visibility.Visible : Visibility.Collapsed;
                if (_btnTransferCenterDraft != null)
                {
                    _btnTransferCenterDraft.Visibility = sessionPreClosing && _state.StoredOnSessionCenterCount > 0 && !_state.IsReadOnly && CanSave
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }

            if (_syncWarningBanner != null)
            {
                bool showSync = !string.IsNullOrWhiteSpace(_state.SyncWarningText);
                _syncWarningBanner.Visibility = showSync ? Visibility.Visible : Visibility.Collapsed;
                if (showSync)
                {
                    _lblSyncWarning.Text = _state.SyncWarningText;
                    if (_btnSyncAction != null)
                    {
                        // The sync button needs the save right and either a misposted opening head
                        // or the option to regenerate from the comparative year. It is labelled
                        // "repair" when a misposted head exists and "regenerate" otherwise.
                        bool canSync = CanSave && (_state.MispostedTargetOpeningRegHeadId > 0 || _state.CanRegenerateTargetOpeningFromComparative);
                        _btnSyncAction.Visibility = canSync ? Visibility.Visible : Visibility.Collapsed;
                        _btnSyncAction.Content = _state.MispostedTargetOpeningRegHeadId > 0
                            ? UiStrings.RepairMispostButtonText()
                            : UiStrings.RegenerateOpeningButtonText();
                    }
                }
            }

            string role = _state.RoleText ?? string.Empty;
            // In post-closing mode, for a year that is neither comparative nor a pre-closing
            // trial-balance year, the stored role text is replaced by one formatted from the year
            // name, its start date and the day before that start.
            if (!IsPreClosingMode && _state.Resolution != null && !_state.Resolution.IsComparativeYear
                && !_state.Resolution.IsPreClosingTrialBalanceYear && _loadedYear != null)
            {
                role = string.Format(UiStrings.FinalYearRoleFormat(),
                    _loadedYear.Name,
                    _loadedYear.StartDate,
                    _loadedYear.StartDate.AddDays(-1)) + UiStrings.FinalYearRoleSuffix();
            }
            _roleText.Text = role;
            _roleText.Visibility = string.IsNullOrWhiteSpace(role) ? Visibility.Collapsed : Visibility.Visible;
            if (IsPreClosingMode)
            {
                // In pre-closing mode the button offers "update" for a summary pre-closing year.
                // In post-closing mode it offers "update" when an existing record is loaded, and
                // "approve" otherwise.
                _approve.Content = _state.IsSummaryPreClosingYear ? UiStrings.UpdatePreClosingButtonText() : UiStrings.ApprovePreClosingButtonText();
            }
            else
            {
                _approve.Content = _state.Existing != null ? UiStrings.UpdateOpeningButtonText() : UiStrings.ApproveOpeningButtonText();
            }
        }

        /// <summary>ضبط حالة الانشغال ومؤشر الفأرة ثم تحديث الأوامر</summary>
        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            // A null cursor returns the control to its inherited cursor.
            Cursor = busy ? Cursors.Wait : null;
            // Going busy with a status text shows it as info. Going busy without one keeps the
            // current message. Leaving busy restores the state-driven message through
            // UpdateBanners. The buttons are refreshed in every case.
            if (busy && !string.IsNullOrWhiteSpace(status))
            {
                SetStatus(status, MessageSeverity.Info);
            }
            else if (!busy)
            {
                UpdateBanners();
            }
            UpdateButtonStates();
        }

        /// <summary>تفعيل/تعطيل الأدوات حسب الحالة والصلاحيات</summary>
        private void UpdateButtonStates()
        {
            // Returns early when the controls have not been created yet.
            if (_load == null || _approve == null)
            {
                return;
            }
            // Loaded needs the rows, the year and the state. Editing also needs the control to be
            // idle and the year to be writable.
            bool loaded = _rows != null && _loadedYear != null && _state != null;
            bool editing = loaded && !_busy && !_state.IsReadOnly;

            // After an initialisation failure the year picker and the load button stay disabled.
            _year.IsEnabled = !_busy && !_initFailed && _year.Items.Count > 0;
            _load.IsEnabled = !_busy && !_initFailed && _year.SelectedItem != null;
            asOfPicker.IsEnabled = editing && CanSave;
            _save.IsEnabled = editing && CanSave;
            _paste.IsEnabled = editing && CanSave;
            // Clearing needs the delete right rather than the save right.
            _clear.IsEnabled = editing && CanDelete;
            // Export only needs loaded data, so read-only years can still be exported.
            if (_btnExportTemplate != null) _btnExportTemplate.IsEnabled = loaded && !_busy && CanExportTemplate;
            if (_btnImportTemplate != null) _btnImportTemplate.IsEnabled = editing && CanSave;
            if (_btnPasteExcelTop != null) _btnPasteExcelTop.IsEnabled = editing && CanSave;
            if (_btnPlugBalance != null) _btnPlugBalance.IsEnabled = editing && CanSave;
            if (_btnZeroInMemory != null) _btnZeroInMemory.IsEnabled = editing && CanSave;
            if (_rbModePreClosing != null)
            {
                bool preClosingAvail = loaded && !_busy && _state.CanUsePreClosingTrialBalanceMode;
                _rbModePreClosing.IsEnabled = preClosingAvail;
                // The post-closing option is disabled for a summary pre-closing year.
                _rbModePostClosing.IsEnabled = loaded && !_busy && !_state.IsSummaryPreClosingYear;
            }
            if (_chkPreClosingTax != null) _chkPreClosingTax.IsEnabled = editing && CanSave && IsPreClosingMode;
            // The tax rate box is enabled only when the pre-closing tax checkbox is ticked.
            if (_txtPreClosingTaxRate != null) _txtPreClosingTaxRate.IsEnabled = editing && CanSave && IsPreClosingMode && (_chkPreClosingTax?.IsChecked == true);
            if (_txtPreClosingReserveRate != null) _txtPreClosingReserveRate.IsEnabled = editing && CanSave && IsPreClosingMode;

            // _difference is already rounded to money, so any leftover of 0.01 makes the grid
            // unbalanced and disables approval. The tooltip then shows the difference.
            bool balanced = Math.Abs(_difference) <= 0.0005M;
            _approve.IsEnabled = editing && CanSave && balanced;
            _approve.ToolTip = editing && CanSave && !balanced
                ? UiStrings.UnbalancedTipPrefix() + MelroliaMoneyPrint.FormatBase(_difference) + UiStrings.UnbalancedTipSuffix()
                : IsPreClosingMode ? UiStrings.PreClosingApproveTip() : UiStrings.ApproveTip();
            // The grid is read-only unless the year is editable and the user has the save right.
            _grid.IsReadOnly = !editing || !CanSave;
        }

        #endregion

        #region Filtering

        /// <summary>بناء RowFilter من عناصر التصفية</summary>
        private void ApplyRowFilter()
        {
            // Returns early when the view or the filter controls are not ready yet.
            if (_view == null || _category == null || _fCode == null)
            {
                return;
            }
            List<string> parts = new List<string>();

            // Index 0 means all categories. An index past the end of CategoryKeys also applies no
            // category filter.
            int filterIndex = _category.SelectedIndex;
            string category = filterIndex > 0 && filterIndex < CategoryKeys.Length
                ? CategoryKeys[filterIndex] : string.Empty;
            if (category.Length > 0)
            {
                parts.Add(UiStrings.CategoryFilterPrefix() + category + UiStrings.QuoteSuffix());
            }
            if (_hideMain.IsChecked.GetValueOrDefault())
            {
                parts.Add(UiStrings.HideMainFilter());
            }
            if (_chkAffectedOnly != null && _chkAffectedOnly.IsChecked == true)
            {
                parts.Add(UiStrings.AffectedOnlyFilter());
            }
            // The category, hide-main and affected-only clauses are kept apart here. This is the
            // fallback filter if the text and amount clauses added below produce an invalid
            // expression.
            string baseFilter = string.Join(UiStrings.FilterJoiner(), parts);

            // بحث سريع بالكود أو الاسم (TextBox).
            if (_txtQuickSearch != null)
            {
                _txtQuickSearch.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                string qs = (_txtQuickSearch.Text ?? string.Empty).Trim();
                if (qs.Length > 0)
                {
                    // Each space-separated word adds its own clause, and all clauses are joined
                    // with the same joiner. Every word is escaped for LIKE and inserted at three
                    // points in the clause.
                    foreach (string word in qs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string escaped = EscapeLike(word);
                        parts.Add(UiStrings.QuickSearchPrefix() + escaped + UiStrings.QuickSearchSecondPart() + escaped + UiStrings.QuickSearchThirdPart() + escaped + UiStrings.QuickSearchSuffix());
                    }
                }
            }

            // Borders are reset before each rebuild, so an earlier error mark clears once the
            // input parses.
            _fCode.BorderBrush = LineBrush();
            _fName.BorderBrush = LineBrush();
            string code = (_fCode.Text ?? string.Empty).Trim();
            if (code.Length > 0)
            {
                parts.Add(UiStrings.CodeFilterPrefix() + EscapeLike(code) + UiStrings.LikeSuffix());
            }
            string name = (_fName.Text ?? string.Empty).Trim();
            if (name.Length > 0)
            {
                parts.Add(UiStrings.NameFilterPrefix() + EscapeLike(name) + UiStrings.LikeSuffix());
            }

            AddAmountFilter(parts, _fDebit, UiStrings.DebitColumn());
            AddAmountFilter(parts, _fCredit, UiStrings.CreditColumn());
            AddAmountFilter(parts, _fBalance, UiStrings.BalanceColumn());

            // RowFilter throws InvalidExpressionException for a malformed expression. When it
            // does, only the base filter is applied, which drops the search, code, name and amount
            // clauses. The text boxes are then bordered in the danger colour.
            try
            {
                _view.RowFilter = string.Join(UiStrings.FilterJoiner(), parts);
            }
            catch (System.Data.InvalidExpressionException)
            {
                _view.RowFilter = baseFilter;
                _fCode.BorderBrush = DangerBrush();
                _fName.BorderBrush = DangerBrush();
                if (_txtQuickSearch != null)
                {
                    _txtQuickSearch.BorderBrush = DangerBrush();
                }
            }
            // The count is refreshed after every filter change, because the view's visible count
            // depends on the filter.
            UpdateRowCount();
        }

        /// <summary>إضافة شرط مقارنة لرقم مُدخل في عمود مبلغ</summary>
        private static void AddAmountFilter(
            List<string> parts, System.Windows.Controls.TextBox box, string col)
        {
            // Empty input adds no clause. Unparsable input turns the border red and also adds no
            // clause.
            box.BorderBrush = LineBrush();
            string raw = (box.Text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return;
            }
            if (!TryParseUserDecimal(raw, out decimal n))
            {
                box.BorderBrush = DangerBrush();
                return;
            }
            // An exact equality clause is added. The number is written with the invariant culture,
            // so the filter always uses a dot as the decimal separator.
            parts.Add(col + UiStrings.EqualsOperator() + n.ToString(CultureInfo.InvariantCulture));
        }

        private void UpdateRowCount()
        {
            if (_rowCount == null)
            {
                return;
            }
            // Without a view or rows, the count is blanked and the tree badge shows its empty
            // text.
            if (_view == null || _rows == null)
            {
                _rowCount.Text = string.Empty;
                if (_lblTreeStatsBadge != null)
                {
                    _lblTreeStatsBadge.Text = UiStrings.EmptyTreeStatsText();
                }
                return;
            }
            // Counts the non-deleted rows whose Selected value is false, which are the same rows
            // that RecalculateTotals adds up.
            int affected = 0;
            foreach (DataRow r in _rows.Rows)
            {
                if (r.RowState != DataRowState.Deleted && !(bool)r[UiStrings.SelectedColumn()])
                {
                    affected++;
                }
            }
            _rowCount.Text = UiStrings.RowCountPrefix() + _view.Count.ToString(UiStrings.CountFormat(), CultureInfo.InvariantCulture)
                + UiStrings.RowCountSeparator() + _rows.Rows.Count.ToString(UiStrings.CountFormat(), CultureInfo.InvariantCulture)
                + UiStrings.RowCountSuffix();
            if (_lblTreeStatsBadge != null)
            {
                _lblTreeStatsBadge.Text = string.Format(UiStrings.TreeStatsFormat(), affected, _view.Count);
            }
        }

        #endregion

        #region Totals

        private void ScheduleTotalsRefresh()
        {
            // While a refresh is already queued, further calls return at once, so a burst of edits
            // queues a single callback. Background priority runs it after input and rendering
            // work.
            if (_totalsPending)
            {
                return;
            }
            _totalsPending = true;
            Dispatcher.BeginInvoke(new Action(ApplyTotalsPending), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>حساب مدين/دائن/فارق كامل الصفوف (مفعّلة فقط) مع تحذير غير حاجز</summary>
        private void RecalculateTotals()
        {
            decimal debitSum = 0, creditSum = 0;
            int unclassified = 0;
            int affected = 0;
            decimal taxExWage = 0, taxExNone = 0, retained = 0, reserve = 0;
            int foundTypeLocal = 0;
            if (_rows != null)
            {
                foreach (DataRow r in _rows.Rows)
                {
                    // Deleted rows and rows whose Selected value is true are left out of every sum
                    // and count.
                    if (r.RowState == DataRowState.Deleted || (bool)r[UiStrings.SelectedColumn()])
                    {
                        continue;
                    }
                    decimal debit = ToDecimalValue(r[UiStrings.DebitColumn()]);
                    decimal credit = ToDecimalValue(r[UiStrings.CreditColumn()]);
                    // Only positive amounts are added to the totals, so a debit of -50 adds
                    // nothing to the debit sum.
                    debitSum += Math.Max(0M, debit);
                    creditSum += Math.Max(0M, credit);
                    // A row counts as affected when either amount is larger in size than 0.000001.
                    // Only such rows are checked for category, tax, retained earnings and legal
                    // reserve.
                    if (Math.Abs(debit) > 0.000001M || Math.Abs(credit) > 0.000001M)
                    {
                        affected++;
                        int accountId = SafeInt(r, UiStrings.IdColumn(), 0);
                        string catKey = (string)r[UiStrings.CategoryColumn()];
                        string accountName = SafeStr(r, UiStrings.AccountNameColumn(), UiStrings.EmptyValueText());
                        if (catKey == UiStrings.UnclassifiedTypeKey())
                        {
                            unclassified++;
                        }
                        else if (catKey == UiStrings.ExpenseTypeKey() || catKey == UiStrings.RevenueTypeKey())
                        {
                            foundTypeLocal++;
                            // When tax expense account ids are configured, only those ids count as
                            // tax. Otherwise the account name's prefix decides.
                            bool isTax = _taxExpenseAccIds != null && _taxExpenseAccIds.Count > 0
                                ? _taxExpenseAccIds.Contains(accountId)
                                : accountName.StartsWith(UiStrings.TaxAccountPrefix(), StringComparison.Ordinal)
                                    || accountName.StartsWith(UiStrings.TaxAccountAltPrefix(), StringComparison.Ordinal);
                            if (isTax)
                            {
                                // Tax accounts add debit minus credit. Other revenue and expense
                                // accounts add credit minus debit, unless the statement map marks
                                // them as OCI in result, in which case they add nothing.
                                taxExWage += debit - credit;
                            }
                            else if (!UasStatementMap.IncomeStatement.IsOciInResultAccount(accountName))
                            {
                                taxExNone += credit - debit;
                            }
                        }
                        else if (catKey == UiStrings.EquityTypeKey())
                        {
                            // On equity accounts, the retained earnings prefix is checked first.
                            // The legal reserve is matched by its configured id when that id is
                            // above zero, and by name prefix otherwise.
                            if (accountName.StartsWith(UiStrings.RetainedEarningsPrefix(), StringComparison.Ordinal))
                            {
                                retained += credit - debit;
                            }
                            else if (_legalReserveAccId > 0
                                ? accountId == _legalReserveAccId
                                : accountName.StartsWith(UiStrings.LegalReservePrefix(), StringComparison.Ordinal)
                                    || accountName.StartsWith(UiStrings.LegalReserveAltPrefix(), StringComparison.Ordinal))
                            {
                                reserve += credit - debit;
                            }
                        }
                    }
                }
            }
            // When any revenue or expense row has an amount while in post-closing mode, and
            // pre-closing mode is available, the view switches to pre-closing mode.
            // _suppressModeToggle is raised around the programmatic check changes and reset in
            // finally, even if UpdateBanners throws.
            if (foundTypeLocal > 0 && !IsPreClosingMode && _state != null && _state.CanUsePreClosingTrialBalanceMode
                && _rbModePreClosing != null)
            {
                _suppressModeToggle = true;
                try
                {
                    _rbModePreClosing.IsChecked = true;
                    _rbModePostClosing.IsChecked = false;
                    if (_preClosingClosingBar != null)
                    {
                        _preClosingClosingBar.Visibility = Visibility.Visible;
                    }
                    UpdateBanners();
                }
                finally
                {
                    _suppressModeToggle = false;
                }
            }

            // The rounded difference is stored for UpdateButtonStates, which is called at the end
            // of this method.
            _difference = MelroliaDecimalPrecision.RoundToMoney(debitSum - creditSum);
            bool hasRows = _rows != null;
            _totDebit.Text = hasRows ? MelroliaMoneyPrint.FormatBase(debitSum) : UiStrings.EmptyAmountText();
            _totCredit.Text = hasRows ? MelroliaMoneyPrint.FormatBase(creditSum) : UiStrings.EmptyAmountText();
            _totDiff.Text = hasRows ? MelroliaMoneyPrint.FormatBase(_difference) : UiStrings.EmptyAmountText();
            // The colour uses the same 0.0005 threshold as the approval check.
            _totDiff.Foreground = Math.Abs(_difference) > 0.0005M
                ? DangerBrush() : SuccessBrush();
            if (IsPreClosingMode && _lblLivePbt != null)
            {
                bool addLiveTax = _chkPreClosingTax?.IsChecked == true;
                decimal loTax = 0;
                if (addLiveTax)
                {
                    // The tax rate is read only when the tax checkbox is ticked, otherwise it
                    // stays zero. A failed parse is not reported here, and the value from the out
                    // parameter is used as it is.
                    TryParseUserDecimal(_txtPreClosingTaxRate?.Text ?? string.Empty, out loTax);
                }
                TryParseUserDecimal(_txtPreClosingReserveRate?.Text ?? string.Empty, out decimal loRes);
                // The live summary is built from the four in-memory subtotals collected above.
                var ps = RptClosingPreview.ComputeLiveSummaryFromMemory(
                    taxExNone, taxExWage, retained, reserve, addLiveTax, loTax, loRes);
                _lblLivePbt.Text = hasRows ? MelroliaMoneyPrint.FormatBase(ps.ProfitBeforeTax) : UiStrings.EmptyAmountText();
                _lblLiveTax.Text = hasRows ? MelroliaMoneyPrint.FormatBase(ps.TotalTaxExpense) : UiStrings.EmptyAmountText();
                _lblLivePat.Text = hasRows ? MelroliaMoneyPrint.FormatBase(ps.ProfitAfterTax) : UiStrings.EmptyAmountText();
                _lblLivePat.Foreground = ps.ProfitAfterTax >= 0M ? SuccessBrush() : DangerBrush();
                _lblLiveReserve.Text = hasRows
                    ? MelroliaMoneyPrint.FormatBase(ps.LegalReserveAmount) + (ps.ReserveCapped ? UiStrings.ReserveCappedSuffix() : string.Empty)
                    : UiStrings.EmptyAmountText();
                // A positive accumulated deficit is shown in the danger colour. Otherwise the
                // retained surplus is shown in the success colour.
                if (ps.AccumulatedDeficitAmount > 0M)
                {
                    _lblLiveCarry.Text = hasRows ? UiStrings.DeficitPrefix() + MelroliaMoneyPrint.FormatBase(ps.AccumulatedDeficitAmount) : UiStrings.EmptyAmountText();
                    _lblLiveCarry.Foreground = DangerBrush();
                }
                else
                {
                    _lblLiveCarry.Text = hasRows ? UiStrings.SurplusPrefix() + MelroliaMoneyPrint.FormatBase(ps.RetainedSurplusAmount) : UiStrings.EmptyAmountText();
                    _lblLiveCarry.Foreground = SuccessBrush();
                }
            }
            if (_lblAffectedFooter != null)
            {
                _lblAffectedFooter.Text = affected.ToString(UiStrings.CountFormat(), CultureInfo.InvariantCulture);
            }
            if (_chkAffectedOnly != null)
            {
                _chkAffectedOnly.Content = string.Format(UiStrings.AffectedOnlyFormat(), affected);
            }
            // Only rows that carry an amount are counted as unclassified.
            _unclassified.Text = unclassified > 0
                ? UiStrings.UnclassifiedPrefix() + unclassified.ToString(CultureInfo.InvariantCulture) : string.Empty;
            _unclassified.Visibility = unclassified > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Both refreshes run last, so the approve button sees the new _difference.
            UpdateRowCount();
            UpdateButtonStates();
        }

        #endregion

        #region Grid interaction

        /// <summary>
        /// Returns null for any column other than debit or credit, and that null stops the
        /// double-click from starting an edit.
        /// </summary>
        private string GetAmountColumnName(DataGridColumn col)
        {
            if (ReferenceEquals(col, _colDebit))
            {
                return UiStrings.DebitColumn();
            }
            if (ReferenceEquals(col, _colCredit))
            {
                return UiStrings.CreditColumn();
            }
            return null;
        }

        /// <summary>
        /// An unselected row is always kept. A selected row is kept only when the given balance
        /// column is nonzero. With no column given, a selected row is dropped.
        /// </summary>
        private static bool ShouldKeepRow(DataRowView drv, string balanceCol = null)
        {
            if (drv == null || drv.Row == null)
            {
                return false;
            }
            if (!SafeBool(drv, UiStrings.SelectedColumn(), false))
            {
                return true;
            }
            if (balanceCol != null && ToDecimalValue(drv.Row[balanceCol]) != 0M)
            {
                return true;
            }
            return false;
        }

        /// <summary>نقر فردي يحدد الخلية؛ نقر مزدوج يفتح تحرير خلية المبلغ</summary>
        private void OnGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores clicks whose source is not a DependencyObject.
            if (!(e.OriginalSource is DependencyObject source))
            {
                return;
            }

            DependencyObject cur = source;
            DataGridCell cell = null;
            // Walks up from the clicked element to the grid. A button, text box, combo box or
            // scroll bar on the way ends the handler, so that control handles its own click.
            while (cur != null && !ReferenceEquals(cur, _grid))
            {
                if (cur is Button || cur is TextBox || cur is System.Windows.Controls.ComboBox || cur is System.Windows.Controls.Primitives.ScrollBar)
                {
                    return;
                }
                if (cell == null && cur is DataGridCell dgc)
                {
                    cell = dgc;
                }
                // Visual parents are followed for visual elements, and logical parents for
                // elements outside the visual tree, such as text content elements.
                cur = cur is Visual || cur is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(cur)
                    : LogicalTreeHelper.GetParent(cur);
            }
            if (cell == null)
            {
                return;
            }

            // A click inside a cell that is already editing is left to the editor.
            if (cell.IsEditing)
            {
                return;
            }
            if (!(cell.DataContext is DataRowView drv))
            {
                return;
            }

            // Pending edits are committed before the selection and current cell move to the
            // clicked row.
            CommitPendingEdits();
            _grid.SelectedItem = drv;
            _grid.CurrentCell = new DataGridCellInfo(drv, cell.Column);
            cell.Focus();
            Keyboard.Focus(cell);
            // A double click, or more, on a debit or credit cell in an editable state starts
            // editing that cell, as long as ShouldKeepRow accepts the row.
            if (e.ClickCount >= 2 && IsEditableState)
            {
                string colName = GetAmountColumnName(cell.Column);
                if (colName != null && ShouldKeepRow(drv, colName))
                {
                    BeginCellEdit(drv, cell.Column, null, false);
                }
            }
            // Marking the event handled stops it from routing further, so the DataGrid's own mouse
            // handling does not act on the same click.
            e.Handled = true;
        }

        #endregion
    }
}
