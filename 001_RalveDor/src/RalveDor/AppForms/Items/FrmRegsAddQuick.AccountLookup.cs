/*
 * Turns the rows of the quick-entry grid into a balanced journal detail table, and feeds account
 * and cost-center lookups to the grid and form editors. GetAccountsLookup is the one loader behind
 * grid binding, display text, typed-text matching and quick add. It keeps the table for a set
 * duration and for as long as the chart family signature stays the same. Text typed into an
 * account editor is matched by FindBestAccountMatch; if nothing matches, the quick-add dialog
 * opens. Account direction is cached in _natureCache and checked per line when saving.
 * _allowNatureMismatchButWarn chooses between blocking the save and warning the user.
 */
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Accounts.Numbering;
using RalveDor.AppClasses.Commands.Journal;
using RalveDor.AppClasses.Commands.Vouchers;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.Financial;
using RalveDor.AppForms.Reports;
using RalveDor.AppForms.SubItems;
using RalveDor.AppForms.SubItems.Payments;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Models.Expenses;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        // تكوين جدول التفاصيل الجديد
        private DataTable InitDtForSave(DataTable dtSource)
        {
            // InitializeDetailsTable runs before Clone so the output table gets the details schema
            // with no rows. Each call builds its rows fresh.
            xRegs.InitializeDetailsTable();
            DataTable dtInput = xRegs.Dt_Details.Clone();
            int lineNo = 1;
            // Deleted rows are skipped because ADO.NET throws when reading the current values of a
            // row in Deleted state.
            foreach (DataRow row in dtSource.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                // Both ids go through ToIntSafe, and the amount falls back to zero, so a blank
                // cell reaches the checks below as a non-positive value instead of throwing on
                // conversion.
                int debAccountId = ToIntSafe(row[DaqiqGridLookupEditConst.Regs.AccountDebid]);
                int creAccountId = ToIntSafe(row[DaqiqGridLookupEditConst.Regs.AccountCredId]);
                decimal amount = row[DaqiqGridLookupEditConst.Regs.Amount].ToDecimalOrZero();
                string description = Convert.ToString(row[DaqiqGridLookupEditConst.Regs.RegNotes] ?? DaqiqGridLookupEditConst.NullText);
                // اقرأ مركز التكلفة من الصف إن وُجد وإلا fallback للعام
                int? rowCostCenter = row.Table.Columns.Contains(DaqiqGridLookupEditConst.Regs.CostCenterId) && row[DaqiqGridLookupEditConst.Regs.CostCenterId] != System.DBNull.Value ? Convert.ToInt32(row[DaqiqGridLookupEditConst.Regs.CostCenterId]) : GetResolvedCostCenterId();
                // Any failing check throws and abandons the whole table, so no partial set of
                // lines is returned. For example, a row with amount 0 or a missing credit account
                // stops the build.
                if (debAccountId <= 0 || creAccountId <= 0 || amount <= 0)
                { throw new Exception(DaqiqGridLookupEditConst.MsgRegistration.AccountsInvalid); }
                // تحقق ضد التطابق
                if (debAccountId == creAccountId)
                { throw new Exception(DaqiqGridLookupEditConst.MsgRegistration.AccountsMatchDebCre); }

                // تحقق الطبيعة (صارم أو متحفّظ)
                if (!IsAccountNatureAllowed(debAccountId, amount, 0, out string debReason))
                { if (!_allowNatureMismatchButWarn) throw new Exception(debReason); }
                // The debit account is checked as receiving only a debit, and the credit account
                // as receiving only a credit. In warn mode a failed check is ignored here and the
                // row is still produced.
                if (!IsAccountNatureAllowed(creAccountId, 0, amount, out string creReason))
                { if (!_allowNatureMismatchButWarn) throw new Exception(creReason); }

                // سجل المدين
                DataRow debRow = dtInput.NewRow();
                // The debit line carries the full amount with zero credit and the credit line the
                // reverse, so every pair balances. For example, amount 250 gives debit 250 on one
                // account and credit 250 on the other.
                debRow[DaqiqGridLookupEditConst.Regs.AccId] = debAccountId;
                debRow[DaqiqGridLookupEditConst.Regs.Debit] = amount;
                debRow[DaqiqGridLookupEditConst.Regs.Credit] = 0;
                debRow[DaqiqGridLookupEditConst.Regs.RegNotes] = description;
                // Both lines of a pair get the same default expense type code and the same
                // description.
                debRow[DaqiqGridLookupEditConst.Regs.ExpenseType] = DaqiqGridLookupEditConst.AppDefaults.DefaultExpenseTypeCode;
                debRow[DaqiqGridLookupEditConst.Regs.LineNo] = lineNo++;
                // The column check lets the method work with a details schema that has no
                // cost-center column.
                if (dtInput.Columns.Contains(DaqiqGridLookupEditConst.Regs.CostCenterId))
                {
                    // Only positive ids are stored; null, zero or negative values become DBNull.
                    debRow[DaqiqGridLookupEditConst.Regs.CostCenterId] = rowCostCenter.HasValue && rowCostCenter.Value > 0 ? (object)rowCostCenter.Value : DBNull.Value;
                }
                dtInput.Rows.Add(debRow);

                // سجل الدائن
                DataRow creRow = dtInput.NewRow();
                creRow[DaqiqGridLookupEditConst.Regs.AccId] = creAccountId;
                creRow[DaqiqGridLookupEditConst.Regs.Debit] = 0;
                creRow[DaqiqGridLookupEditConst.Regs.Credit] = amount;
                creRow[DaqiqGridLookupEditConst.Regs.RegNotes] = description;
                creRow[DaqiqGridLookupEditConst.Regs.ExpenseType] = DaqiqGridLookupEditConst.AppDefaults.DefaultExpenseTypeCode;
                creRow[DaqiqGridLookupEditConst.Regs.LineNo] = lineNo++;
                if (dtInput.Columns.Contains(DaqiqGridLookupEditConst.Regs.CostCenterId))
                {
                    // Same rule as the debit line, so both halves of a pair always share the cost
                    // center.
                    creRow[DaqiqGridLookupEditConst.Regs.CostCenterId] = rowCostCenter.HasValue && rowCostCenter.Value > 0 ? (object)rowCostCenter.Value : DBNull.Value;
                }
                dtInput.Rows.Add(creRow);
            }
            return dtInput;
        }
        private DataTable GetAccountsLookup()
        {
            // The signature is read on every call, even on a cache hit, so a change in the chart
            // family forces a reload before the duration runs out.
            string currentFamilySignature = ChartFamilyService.Signature();
            // All three conditions must hold to reuse the cache: a table exists, it is younger
            // than _cacheDuration, and the signature matches exactly (ordinal compare).
            if (_cachedAccountsLookup != null && (DateTime.Now - _lastAccountsLoad) < _cacheDuration && string.Equals(_accountsFamilySignature, currentFamilySignature, StringComparison.Ordinal))
            {
                return _cachedAccountsLookup;
            }
            try
            {
                        // With no connection the method alerts and returns the stale cache, or an
                        // empty table. _lastAccountsLoad is not touched, so the next call tries
                        // again.
                        if (!xAccounts.xClsDb.CheckConn())
                        {
                            xClsMain.ShowErrorAlert(DaqiqGridLookupEditConst.MsgError.ConnectionError);
                            return _cachedAccountsLookup ?? new DataTable();
                        }
                        // Refills xAccounts.Dt_Get_LkpAcc, the table that is cached and extended
                        // below.
                        xAccounts.Data_Get_LkpAcc_All_Sub(null, false, true);
                        // إضافة عمود مساعد للبحث
                        if (!xAccounts.Dt_Get_LkpAcc.Columns.Contains(DaqiqGridLookupEditConst.Accounts.SearchName))
                        { xAccounts.Dt_Get_LkpAcc.Columns.Add(DaqiqGridLookupEditConst.Accounts.SearchName, typeof(string), "اسم_الحساب + ' ' + ISNULL(كود_الحساب,'')"); }
                        // The cache holds the same DataTable instance that xAccounts exposes. The
                        // timestamp and signature are set together with it so the three fields
                        // stay consistent.
                        _cachedAccountsLookup = xAccounts.Dt_Get_LkpAcc; // تخزين في الكاش
                _lastAccountsLoad = DateTime.Now;
                _accountsFamilySignature = currentFamilySignature;
                return _cachedAccountsLookup;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown, and the previous cache (or an empty
                // table) is returned. Callers never receive null from this method.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, DaqiqGridLookupEditConst.MsgCommon.LoadAccountsError, DaqiqGridLookupEditConst.Sources.FrmRegsAddQuick, null, DaqiqGridLookupEditConst.LocationTag.GetAccountsLookup);
                xClsMain.ShowErrorAlert(DaqiqGridLookupEditConst.MsgError.LoadAccountsError);
                return _cachedAccountsLookup ?? new DataTable();
            }
        }
        private void LoadAccountsToGridView()
        {
            try
            {
                var accountsTable = GetAccountsLookup();
                // Exceptions from UpdateViewColumns are caught here too, so a binding failure
                // shows an alert instead of escaping.
                UpdateViewColumns(accountsTable);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, DaqiqGridLookupEditConst.MsgCommon.LoadAccountsViewError, DaqiqGridLookupEditConst.Sources.FrmRegsAddQuick, null, DaqiqGridLookupEditConst.LocationTag.LoadAccountsToGridView);
                xClsMain.ShowErrorAlert(DaqiqGridLookupEditConst.MsgError.LoadAccountsError);
            }
        }
        private void UpdateViewColumns(DataTable dt)
        {
            // Each of the three account columns is rebound whether its editor is a grid lookup or
            // a plain lookup. A missing column or a different editor type is skipped through the
            // null-conditional and pattern checks.
            var accountIdCol = AccountGrid.Columns[DaqiqGridLookupEditConst.Regs.AccountDebid];
            if (accountIdCol?.ColumnEdit is RepositoryItemGridLookUpEdit accDebitGrid) accDebitGrid.DataSource = dt;
            else if (accountIdCol?.ColumnEdit is RepositoryItemLookUpEdit accDebitLookup) accDebitLookup.DataSource = dt;

            var accountCreIdCol = AccountGrid.Columns[DaqiqGridLookupEditConst.Regs.AccountCredId];
            if (accountCreIdCol?.ColumnEdit is RepositoryItemGridLookUpEdit accCreditGrid) accCreditGrid.DataSource = dt;
            else if (accountCreIdCol?.ColumnEdit is RepositoryItemLookUpEdit accCreditLookup) accCreditLookup.DataSource = dt;

            var accountIdColumn = AccountGrid.Columns[DaqiqGridLookupEditConst.Regs.AccId];
            if (accountIdColumn?.ColumnEdit is RepositoryItemGridLookUpEdit accGrid) accGrid.DataSource = dt;
            else if (accountIdColumn?.ColumnEdit is RepositoryItemLookUpEdit accLookup) accLookup.DataSource = dt;
        }
        private RepositoryItemGridLookUpEdit CreateAccountLookupRepository()
        {
            // The data source is whatever the cache holds when the repository is created. It is
            // refreshed later only if the repository is the ColumnEdit of one of the columns
            // UpdateViewColumns rebinds.
            var repo = new RepositoryItemGridLookUpEdit
            {
                DisplayMember = DaqiqGridLookupEditConst.Accounts.SearchName,
                ValueMember = DaqiqGridLookupEditConst.Accounts.AccId,
                NullText = DaqiqGridLookupEditConst.NullText,
                DataSource = _cachedAccountsLookup ?? new DataTable()
            };
            AccountLookupUiHelper.ApplyCompactAccountRepository(repo);
            // AcceptEditorTextAsNewValue lets text that is not in the list reach
            // Repo_ProcessNewValue, which may open quick add.
            repo.ProcessNewValue += Repo_ProcessNewValue;
            repo.AcceptEditorTextAsNewValue = DefaultBoolean.True;
            return repo;
        }
        private int? TryAddAccountQuick(string typed, int? recordTypeId = null, string accLvlId = null)
        {
            // The using block disposes the dialog. The method returns null when the dialog is
            // cancelled or reports a non-positive id.
            using (var frmQuick = new Accounts.FrmAccountQuickAddNew(recordTypeId, accLvlId, typed, false))
            {
                if (frmQuick.ShowDialog(this) == DialogResult.OK)
                {
                    // _lastQuickAdded is stored on any OK result, even when the created id turns
                    // out not to be positive.
                    _lastQuickAdded = frmQuick.Result;
                    int newId = frmQuick.CreatedAccountId;
                    if (newId > 0)
                    {
                        // Clears any cached direction for this id so GetAccountDirection reads it
                        // again.
                        _natureCache.Remove(newId); // new account - refresh nature later
                        var dtNew = GetAccountsLookup();
                        UpdateViewColumns(dtNew);
                        // The active editor is repointed to the new table and set to the new id
                        // only when it is a LookUpEdit; otherwise only the column repositories are
                        // rebound.
                        var editor = AccountGrid.ActiveEditor as LookUpEdit;
                        if (editor != null)
                        {
                            editor.Properties.DataSource = dtNew;
                            editor.EditValue = newId;
                            editor.ClosePopup();
                        }
                        return newId;
                    }
                }
            }
            return null;
        }

        private void Repo_ProcessNewValue(object sender, ProcessNewValueEventArgs e)
        {
            // Display text is trimmed first, so whitespace-only input counts as empty and does
            // nothing.
            var typed = (e.DisplayValue ?? DaqiqGridLookupEditConst.NullText).ToString().Trim();
            if (string.IsNullOrEmpty(typed)) return;
            var table = GetAccountsLookup();
            if (table == null) return;
            // Existence is checked against the name column only, case-insensitive in the current
            // culture. Text equal to a code or to the combined search name therefore counts as not
            // existing and goes to quick add.
            bool exists = table.AsEnumerable().Any(r => string.Equals(DataRowExtensions.Field<string>(r, DaqiqGridLookupEditConst.Accounts.Name), typed, StringComparison.CurrentCultureIgnoreCase));
            if (exists) return; // let normal validation run
            var newId = TryAddAccountQuick(typed);
            // Handled is set only when a new account was created. Otherwise the event stays
            // unhandled and the editor treats the text as not accepted.
            if (newId.HasValue && newId.Value > 0)
            { e.Handled = true; }
        }

        // Helper to determine if a column is one of the account columns
        private bool IsAccountColumn(string fieldName)
            => fieldName == DaqiqGridLookupEditConst.Regs.AccId ||
               fieldName == DaqiqGridLookupEditConst.Regs.AccountDebid ||
               fieldName == DaqiqGridLookupEditConst.Regs.AccountCredId;

        // إظهار اسم الحساب بدلاً من رقمه
        private string ResolveAccountDisplay(object value)
        {
            // Any value whose string form parses as a positive int is accepted, so both 12 and
            // "12" resolve, while 0, -3 or "abc" show blank.
            if (value == null || value == DBNull.Value)
                return string.Empty;
            if (!int.TryParse(Convert.ToString(value), out int accountId) || accountId <= 0)
                return string.Empty;

            // The cache is tried first, then the xAccounts table. A load happens only when both
            // are empty, which keeps per-cell display from hitting the database.
            DataTable table = _cachedAccountsLookup ?? xAccounts?.Dt_Get_LkpAcc;
            if (table == null || table.Rows.Count == 0)
                table = GetAccountsLookup();
            if (table == null || table.Rows.Count == 0)
                return string.Empty;

            // A linear scan per call. The first row with a matching id supplies the name, and an
            // unknown id shows an empty string.
            var row = table.AsEnumerable().FirstOrDefault(r => r.Field<int>(DaqiqGridLookupEditConst.Accounts.AccId) == accountId);
            if (row == null)
                return string.Empty;
            return Convert.ToString(row[DaqiqGridLookupEditConst.Accounts.Name]) ?? string.Empty;
        }

        // Handle unbound CustomColumnDisplayText safely
        private void View_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e == null || e.Column == null) return;
            if (!IsAccountColumn(e.Column.FieldName)) return; // نطاق محدود فقط لأعمدة الحساب

            // لو كان المحرر نشطاً على هذا العمود لا تتدخل (تجنب الرقم الخام)
            if (AccountGrid?.ActiveEditor != null && AccountGrid.FocusedColumn != null && AccountGrid.FocusedColumn.FieldName == e.Column.FieldName)
                return;

            // Replaces the raw id with the account name, or with an empty string when the id
            // cannot be resolved.
            e.DisplayText = ResolveAccountDisplay(e.Value);
        }

        // الاستجابة لبدء تحرير الخلية
        private void Gv_ShownEditor(object sender, EventArgs e)
        {
            // Only account columns with a LookUpEdit editor get the extra handlers.
            var editor = AccountGrid.ActiveEditor as LookUpEdit;
            if (editor != null)
            {
                string focused = AccountGrid.FocusedColumn?.FieldName;
                if (!IsAccountColumn(focused)) return; // لا تربطنا بأحداث التحقق لأعمدة أخرى
                // Handlers are removed before being added so that showing the same editor again
                // does not attach them twice and run validation more than once.
                editor.Validating -= LookUpEdit_Validating;
                editor.Validating += LookUpEdit_Validating;

                editor.Leave -= LookUpEdit_Leave;
                editor.Leave += LookUpEdit_Leave;
            }
        }

        private void LookUpEdit_Validating(object sender, CancelEventArgs e)
        {
            var editor = sender as LookUpEdit;
            // Validation here can set e.Cancel through the shared method, but ValidateLookupEdit
            // never sets it, so the editor is never held.
            ValidateLookupEdit(editor, ref e);
        }

        private void LookUpEdit_Leave(object sender, EventArgs e)
        {
            var editor = sender as LookUpEdit;
            if (editor == null) return;

            // A throwaway CancelEventArgs is used, so leaving the editor runs the same
            // match-or-create logic with nothing that could block the leave.
            var cancelEvent = new CancelEventArgs();
            ValidateLookupEdit(editor, ref cancelEvent);
        }

        // ✅ دالة التحقق المشتركة
        private void ValidateLookupEdit(LookUpEdit editor, ref CancelEventArgs e)
        {
            // Because && binds tighter than ||, this reads "no editor, or an editor that already
            // has a value". Only an empty value with typed text goes on.
            if (editor == null || editor.EditValue != null && editor.EditValue != DBNull.Value)
            {
                return; // يوجد قيمة صحيحة بالفعل
            }

            string text = editor?.Text?.Trim() ?? DaqiqGridLookupEditConst.NullText;
            if (string.IsNullOrEmpty(text))
            {
                return; // نص فارغة - اتركها للتحقق العادي
            }

            // Numeric text is neither matched nor quick-added; for example, typing "105" leaves
            // the editor as it is.
            if (int.TryParse(text, out _)) return; // looks like an existing ID, skip auto-create

            var table = GetAccountsLookup();
            if (table == null || table.Rows.Count == 0)
                return;

            // البحث عن أفضل تطابق
            int? bestMatch = FindBestAccountMatch(table, text);

            // A match sets the value directly; no match opens the quick-add dialog with the typed
            // text as the suggested name.
            if (bestMatch.HasValue)
            {
                // تم العثور على تطابق
                editor.EditValue = bestMatch.Value;
                editor.ClosePopup();
            }
            else
            {
                // لم يتم العثور على تطابق - استخدم الإضافة السريعة
                var newId = TryAddAccountQuick(text);
                if (newId.HasValue && newId.Value > 0)
                {
                    editor.EditValue = newId.Value;
                    editor.ClosePopup();
                }
            }
        }

        // ✅ دالة البحث عن أفضل تطابق
        private int? FindBestAccountMatch(DataTable table, string searchText)
        {
            // Null table, no rows or empty text give null, which the caller treats as "no match".
            if (table == null || table.Rows.Count == 0 || string.IsNullOrEmpty(searchText))
                return null;

            // The text and every field are lowercased with the current culture, so matching is
            // case-insensitive.
            searchText = searchText.Trim().ToLower();

            // تحويل إلى قائمة للمطابقة بشكل أسرع
            var accounts = table.AsEnumerable()
                .Where(r => !r.IsNull(DaqiqGridLookupEditConst.Accounts.SearchName))
                .Select(r => new
                {
                    Id = r.Field<int>(DaqiqGridLookupEditConst.Accounts.AccId),
                    Name = r.Field<string>(DaqiqGridLookupEditConst.Accounts.Name).ToLower(),
                    Search = (r.Field<string>(DaqiqGridLookupEditConst.Accounts.SearchName) ?? string.Empty).ToLower(),
                    Code = (r[DaqiqGridLookupEditConst.Accounts.Code] as string ?? "").ToLower()
                })
                .ToList();

            // 1. تطابق تام في الكود
            var codeMatch = accounts.FirstOrDefault(a => a.Code == searchText);
            // The tiers run in fixed priority and the first row in table order wins within a tier.
            // For example, "10" with codes "101" and "10" returns the "10" account even if "101"
            // comes first.
            if (codeMatch != null)
                return codeMatch.Id;

            // 2. تطابق تام في الاسم
            var exactMatch = accounts.FirstOrDefault(a => a.Name == searchText);
            if (exactMatch != null)
                return exactMatch.Id;

            // 3. تطابق تام في البحث المركب
            var searchMatch = accounts.FirstOrDefault(a => a.Search == searchText);
            if (searchMatch != null)
                return searchMatch.Id;

            // 4. بداية الكود
            var codeStartMatch = accounts.FirstOrDefault(a => a.Code.StartsWith(searchText));
            if (codeStartMatch != null)
                return codeStartMatch.Id;

            // 5. بداية الاسم
            var startMatch = accounts.FirstOrDefault(a => a.Name.StartsWith(searchText));
            // For example, "cas" with no exact hit returns the first account whose name starts
            // with "cas".
            if (startMatch != null)
                return startMatch.Id;

            // 6. احتواء في الاسم
            var containsMatch = accounts.FirstOrDefault(a => a.Name.Contains(searchText));
            // The last tier is a substring test on the name only. Null means nothing matched at
            // all.
            return containsMatch?.Id;
        }


        private string GenerateDefaultDescription()
        {
            // The prefix constant is used as the format string with the current local time as
            // argument {0}.
            return string.Format(DaqiqGridLookupEditConst.DefaultTexts.DescriptionPrefix, DateTime.Now);
        }

        // إجلب نوع الحساب من الكاش ثم قاعدة البيانات
        private Account.AccountDirection? GetAccountDirection(int accId)
        {
            // Lookup order is the nature cache, then the xAccounts in-memory table, then a direct
            // query. Non-positive ids give null without any lookup.
            if (accId <= 0) return null;
            if (_natureCache.TryGetValue(accId, out var cachedDir)) return cachedDir;
            // Reads xAccounts.Dt_Get_LkpAcc directly rather than _cachedAccountsLookup.
            var dtAcc = this.xAccounts?.Dt_Get_LkpAcc;
            var row = dtAcc?.AsEnumerable().FirstOrDefault(r => r.Field<int>(DaqiqGridLookupEditConst.Accounts.AccId) == accId);
            if (row != null && row[DaqiqGridLookupEditConst.Accounts.RecordType] != DBNull.Value)
            {
                // The record-type cell is converted to byte and cast to the enum, so the stored
                // number must match the enum's underlying values.
                var val = (Account.AccountDirection)Convert.ToByte(row[DaqiqGridLookupEditConst.Accounts.RecordType]);
                _natureCache[accId] = val;
                return val;
            }
            // fallback to direct DB
            var dir = this.xAccounts.GetDMTypeById(accId);
            // Only found directions are cached. A null result is queried again on each call.
            if (dir.HasValue) _natureCache[accId] = dir.Value;
            return dir;
        }

        // تحقق من طبيعة الحساب قبل إدخال الحركة
        private bool IsAccountNatureAllowed(int accId, decimal debit, decimal credit, out string message)
        {
            message = null;
            var dir = GetAccountDirection(accId);
            // An account with unknown direction never blocks a line.
            if (dir == null) return true; // لا معلومة: اسمح

            // مدين لا يقبل إلا مدين
            if (dir == Account.AccountDirection.مدين && credit > 0)
            {
                message = DaqiqGridLookupEditConst.MsgRegistration.DebitOnly;
                return false;
            }
            // دائن لا يقبل إلا دائن
            if (dir == Account.AccountDirection.دائن && debit > 0)
            {
                message = DaqiqGridLookupEditConst.MsgRegistration.CreditOnly;
                return false;
            }
            return true;
        }

        private bool ValidateAccountNatures()
        {
            var gv = this.AccountGrid;
            var invalidMessages = new System.Collections.Generic.List<string>();
            // Walks grid data rows by visible index and skips the new-item row.
            for (int i = 0; i < gv.DataRowCount; i++)
            {
                if (gv.IsNewItemRow(i)) continue;
                var row = gv.GetDataRow(i);
                int accId = ToIntSafe(row[DaqiqGridLookupEditConst.Regs.AccId]);
                decimal deb = row[DaqiqGridLookupEditConst.Regs.Debit].ToDecimalOrZero();
                decimal cre = row[DaqiqGridLookupEditConst.Regs.Credit].ToDecimalOrZero();
                // Rows with no account, or with both amounts zero, are not checked.
                if (accId <= 0) continue;
                if (deb == 0 && cre == 0) continue;
                if (!IsAccountNatureAllowed(accId, deb, cre, out var reason))
                {
                    // The account name for the message comes from the xAccounts table and falls
                    // back to NullText when the id is not found.
                    var accName = xAccounts?.Dt_Get_LkpAcc?.AsEnumerable().FirstOrDefault(r => r.Field<int>(DaqiqGridLookupEditConst.Accounts.AccId) == accId)?.Field<string>(DaqiqGridLookupEditConst.Accounts.Name) ?? DaqiqGridLookupEditConst.NullText;
                    // Row numbers are reported 1-based (i + 1) so they match what the user counts
                    // on screen.
                    invalidMessages.Add(string.Format(DaqiqGridLookupEditConst.MsgRegistration.NatureRowDetail, i + 1, accName, reason));
                }
            }
            if (invalidMessages.Count == 0) return true;
            // At most 10 failures are listed, followed by a count of the rest. For example, 13
            // failures show 10 lines plus "3 more". In strict mode the list is shown and false is
            // returned. In warn mode only a Yes answer lets saving continue.
            var full = DaqiqGridLookupEditConst.MsgRegistration.NatureValidationHeader +
                string.Join(DaqiqGridLookupEditConst.MsgCommon.BulletPrefix, invalidMessages.Take(10)) +
                (invalidMessages.Count > 10 ? string.Format(DaqiqGridLookupEditConst.MsgRegistration.NatureValidationMore, invalidMessages.Count - 10) : DaqiqGridLookupEditConst.NullText) +
                DaqiqGridLookupEditConst.MsgRegistration.NatureValidationFooterStrict;
            // صارم: يمنع الحفظ، ومتحفّظ: يسأل المستخدم
            if (!_allowNatureMismatchButWarn)
            {
                MessageBox.Show(full, DaqiqGridLookupEditConst.MsgView.WarningHeader, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            // In warn mode a No answer or a closed dialog returns false, just like strict mode.
            return MessageBox.Show(full, DaqiqGridLookupEditConst.MsgView.WarningHeader, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        private void LoadCostCenters()
        {
            // Loads once per form. An empty result is retried on the next call because only a
            // non-empty table stops the load.
            if (_dtCostCenters != null && _dtCostCenters.Rows.Count > 0)
                return;
            var costCenter = new CostCenter();
            // With no connection the method returns silently and leaves _dtCostCenters as it was.
            if (!costCenter.xClsDb.CheckConn())
                return;
            try
            {
                costCenter.Data_Get_Lkp();
                _dtCostCenters = costCenter.Dt_Get_Lkp ?? new DataTable();
                if (!_dtCostCenters.Columns.Contains(DaqiqGridLookupEditConst.CostCenters.DisplayName))
                    _dtCostCenters.Columns.Add(DaqiqGridLookupEditConst.CostCenters.DisplayName, typeof(string));
                foreach (DataRow row in _dtCostCenters.Rows)
                {
                    // Convert.ToString turns a DBNull cell into an empty string, so a missing code
                    // falls through to the name-only branch.
                    var code = Convert.ToString(row[DaqiqGridLookupEditConst.CostCenters.Code] ?? string.Empty);
                    var name = Convert.ToString(row[DaqiqGridLookupEditConst.CostCenters.Name] ?? string.Empty);
                    // A blank code gives the name alone; otherwise code, separator and name. For
                    // example, code "C1" and name "Main" give "C1" + separator + "Main".
                    row[DaqiqGridLookupEditConst.CostCenters.DisplayName] = string.IsNullOrWhiteSpace(code) ? name : code + DaqiqGridLookupEditConst.Separators.CostCenterCodeName + name;
                }
            }
            catch (Exception ex)
            {
                _dtCostCenters = _dtCostCenters ?? new DataTable();
                // _costCentersLoadReported is shared with ApplyCostCenterRepository, so the alert
                // appears at most once per form across both methods.
                if (!_costCentersLoadReported)
                {
                    _costCentersLoadReported = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, DaqiqGridLookupEditConst.MsgCommon.LoadCostCentersError, DaqiqGridLookupEditConst.Sources.FrmRegsAddQuick, null, DaqiqGridLookupEditConst.LocationTag.LoadCostCenters);
                    xClsMain.ShowErrorAlert(DaqiqGridLookupEditConst.MsgError.LoadCostCentersError);
                }
            }
        }

        private void ApplyCostCenterRepository()
        {
            try
            {
                LoadCostCenters();
                if (LkpCostCenter == null)
                    return;
                // The table is bound before columns are populated, so PopulateViewColumns builds
                // the popup columns from it.
                LkpCostCenter.Properties.DataSource = _dtCostCenters;
                LkpCostCenter.Properties.DisplayMember = DaqiqGridLookupEditConst.CostCenters.DisplayName;
                LkpCostCenter.Properties.ValueMember = DaqiqGridLookupEditConst.CostCenters.Id;
                LkpCostCenter.Properties.NullText = string.Empty;
                // Standard text style with immediate popup and StartsWith filtering lets typed
                // text narrow the popup list as the user types.
                LkpCostCenter.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                LkpCostCenter.Properties.ImmediatePopup = true;
                LkpCostCenter.Properties.BestFitMode = BestFitMode.BestFitResizePopup;
                LkpCostCenter.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
                // The popup columns must exist before the hide and caption steps below. Without
                // this call those column lookups return null and are skipped.
                LkpCostCenter.Properties.PopulateViewColumns();
                var view = LkpCostCenter.Properties.View as GridView;
                if (view != null)
                {
                    view.OptionsView.ShowGroupPanel = false;
                    view.OptionsSelection.EnableAppearanceFocusedCell = false;
                    view.FocusRectStyle = DrawFocusRectStyle.CellFocus;
                    // The caption for the name column depends on whether the business type shows
                    // sector groups.
                    string primaryColumnCaption = DaqiqBusinessTypeService.IsSectorGroupVisible(Localization2.UiStrings.aMr()) ? DaqiqGridLookupEditConst.CostCenters.PrimaryColSectorGroup : DaqiqGridLookupEditConst.CostCenters.PrimaryColSector;
                    if (view.Columns[DaqiqGridLookupEditConst.CostCenters.Id] != null) view.Columns[DaqiqGridLookupEditConst.CostCenters.Id].Visible = false;
                    if (view.Columns[DaqiqGridLookupEditConst.CostCenters.DisplayName] != null) view.Columns[DaqiqGridLookupEditConst.CostCenters.DisplayName].Visible = false;
                    if (view.Columns[DaqiqGridLookupEditConst.CostCenters.Code] != null) view.Columns[DaqiqGridLookupEditConst.CostCenters.Code].Caption = DaqiqGridLookupEditConst.CostCenters.PrimaryColCode;
                    if (view.Columns[DaqiqGridLookupEditConst.CostCenters.Name] != null) view.Columns[DaqiqGridLookupEditConst.CostCenters.Name].Caption = primaryColumnCaption;
                    if (view.Columns[DaqiqGridLookupEditConst.CostCenters.IsActive] != null) view.Columns[DaqiqGridLookupEditConst.CostCenters.IsActive].Visible = false;
                    DaqiqUiPerformanceHelper.SafeBestFitColumns(view, DaqiqGridLookupEditConst.LocationTag.CostCenterBestFit, 80);
                }
                // A non-positive app setting means no default, so the selector starts empty.
                int? defaultId = global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? (int?)global::App.AppSettings2.Default.CurrentCostCenterID : null;
                SetCostCenterEditValue(defaultId);
            }
            catch (Exception ex)
            {
                // Every failure is logged, but the alert is shown only once per form through the
                // shared flag.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, DaqiqGridLookupEditConst.MsgCommon.PrepareSelectorError, DaqiqGridLookupEditConst.Sources.FrmRegsAddQuick, null, DaqiqGridLookupEditConst.LocationTag.ApplyCostCenterRepo);
                if (!_costCentersLoadReported)
                {
                    _costCentersLoadReported = true;
                    xClsMain.ShowErrorAlert(DaqiqGridLookupEditConst.MsgError.CostCentersLoadError);
                }
            }
        }

        private int? GetResolvedCostCenterId()
        {
            // The selector value wins when it parses as a positive int. Otherwise a positive app
            // setting is used, and otherwise null. For example, an empty selector with setting 3
            // gives 3.
            object val = LkpCostCenter?.EditValue;
            if (val != null && val != DBNull.Value && int.TryParse(val.ToString(), out var id) && id > 0)
                return id;
            if (global::App.AppSettings2.Default.CurrentCostCenterID > 0)
                return global::App.AppSettings2.Default.CurrentCostCenterID;
            return null;
        }
    }
}
