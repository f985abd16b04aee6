/*
 * Runs the account form's database work on BackgroundWorker threads and applies the results on the
 * UI thread. Each DoWork method checks the connection, calls the xAccount model and writes an
 * outcome code to the shared AppSettings2.Default.ErrType. It passes a table copy, an exception, a
 * message or a duplicate kind through e.Result. Its completed handler then switches on that code:
 * 0 success, 1 connection failure, 2 exception, and 3 and 4 validation outcomes whose meaning
 * differs per operation. AppSettings2.Default.IsNew, also shared, decides insert versus update.
 * Other methods fill lookups and show the type, category and direction controls only when
 * IsSystemAccountLocked is true.
 */
using DevExpress.XtraBars;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using App;
using RalveDor.Models;
using RalveDor.Classes;
using UiStrings = global::Localization2.UiStrings;
using MessageTexts = global::Messages.MessageTexts;

namespace RalveDor.AppForms.Accounts
{
    public partial class FrmAccountAddEdit : FrmTmp
    {
        #region Events
        /// <summary>
        /// Deletes the focused grid account after permission, system-account and confirmation
        /// checks, then hands the work to BgwDelete. The id, name and code go into the pending
        /// fields so OnDeleteAccountCompleted can log them once the worker finishes, without
        /// reading the grid again.
        /// </summary>
        private void OnDeleteAccountClick(object sender, ItemClickEventArgs e)
        {
            // The permission check comes first, so a user without delete rights gets the
            // access-denied message even when no row is focused.
            if (!CurrentPermission.CanDelete)
            {
                MessageBox.Show(UiStrings.AccessDeniedToDelete(), UiStrings.MessageCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A negative FocusedRowHandle means no data row is focused, for example on an empty
            // grid, and falls through to the select-an-item warning below.
            if (gridControl.MainView is GridView gridView && gridView.FocusedRowHandle >= 0)
            {
                // A focused row that is not a DataRowView ends the click without any message.
                if (gridView.GetFocusedRow() is not DataRowView focusedRow)
                {
                    return;
                }

                // Id and name are read once here, so the system-account test, the confirmation
                // text and the pending fields all use the same row values.
                int idToDelete = Convert.ToInt32(focusedRow[UiStrings.AccountIdColumn()]);
                string nameToDelete = focusedRow[UiStrings.AccountNameColumn()].ToString();

                // منع حذف الحسابات النظامية
                if (xAccount.IsAccountSystem(idToDelete))
                {
                    // Returning before the confirmation dialog means the user is never asked to
                    // confirm a delete that would be refused.
                    xClsMain.ShowValidationAlert("لا يمكن حذف الحساب " + nameToDelete + " لأنه حساب نظامي");
                    return;
                }

                // Only a Yes answer starts the worker; any other answer leaves xAccount and the
                // pending fields unchanged.
                if (MessageBox.Show(MessageTexts.DeleteConfirmPrefix() + nameToDelete + UiStrings.DeleteConfirmSuffix(), UiStrings.DeleteCaption(), System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // DeleteAccount calls xAccount.Delete() with no arguments, so this assignment
                    // on the shared model is what selects the account to delete.
                    xAccount.AccountID = idToDelete;
                    _pendingDeleteId = idToDelete;
                    _pendingDeleteName = nameToDelete;
                    // The code column is optional: when the view or table is null or lacks that
                    // column, an empty string is logged instead, and a null conversion result also
                    // becomes empty.
                    _pendingDeleteCode = focusedRow.DataView != null && focusedRow.DataView.Table != null && focusedRow.DataView.Table.Columns.Contains(UiStrings.AccountCodeColumn())
                        ? Convert.ToString(focusedRow[UiStrings.AccountCodeColumn()]) ?? string.Empty
                        : string.Empty;
                    // The delete itself runs in DeleteAccount on a worker thread, and its outcome
                    // comes back through OnDeleteAccountCompleted.
                    BgwDelete.RunWorkerAsync();
                }
            }
            else
            {
                MessageBox.Show(MessageTexts.SelectItemToDelete(), UiStrings.WarningCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Shows the error for a failed worker. With no exception object, as when a worker set code
        /// 2 without filling e.Result, only the user message is shown. Otherwise the exception goes
        /// to MelroliaErrorHandling with the technical context, this form and the Accounting
        /// category.
        /// </summary>
        private void ReportError(Exception ex, string technicalContext, string userMessage)
        {
            if (ex is null)
            {
                xClsMain.ShowErrorAlert(userMessage);
                return;
            }

            MelroliaErrorHandling.ShowErrorAlert(
                ex,
                technicalContext,
                this,
                MelroliaErrorCategory.Accounting,
                userMessage);
        }


        #endregion

        #region Methods and Sub in background

        #region Load Data in table

        /// <summary>
        /// DoWork for the grid load: fetches the accounts into xAccount.Dt_Get, adds display
        /// columns with readable text for type, level and direction, and returns a copy in
        /// e.Result. It runs off the UI thread and touches only the model and its table, never
        /// controls.
        /// </summary>
        private void LoadAccountData(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A failed connection check sets code 1 and returns with e.Result left null;
                // OnLoadAccountCompleted then shows the connection message.
                if (!xAccount.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }

                xAccount.Data_Get();

                // The parent-name column is built only when the table has a parent id but no name
                // column, so a table that already carries names is left as it is and the column is
                // never added twice.
                if (xAccount.Dt_Get.Columns.Contains(UiStrings.ParentIdColumn()) && !xAccount.Dt_Get.Columns.Contains(UiStrings.ParentNameColumn()))
                {
                    xAccount.Dt_Get.Columns.Add(UiStrings.ParentNameColumn(), typeof(string));
                    var parentNameById = BuildParentNameMap(xAccount.Dt_Get);
                    foreach (DataRow row in xAccount.Dt_Get.Rows)
                    {
                        row[UiStrings.ParentNameColumn()] = ResolveParentName(row, parentNameById);
                    }
                }

                // Each display column is added only when absent, so the method can run again on a
                // table that already has them.
                if (!xAccount.Dt_Get.Columns.Contains(MessageTexts.AccountTypeDisplayColumn()))
                    xAccount.Dt_Get.Columns.Add(MessageTexts.AccountTypeDisplayColumn(), typeof(string));

                if (!xAccount.Dt_Get.Columns.Contains(MessageTexts.AccountLevelDisplayColumn()))
                    xAccount.Dt_Get.Columns.Add(MessageTexts.AccountLevelDisplayColumn(), typeof(string));

                if (!xAccount.Dt_Get.Columns.Contains(MessageTexts.DirectionDisplayColumn()))
                    xAccount.Dt_Get.Columns.Add(MessageTexts.DirectionDisplayColumn(), typeof(string));

                // === تخصيص نص نوع الحساب ===
                var typeDisplayMap = new Dictionary<string, string>
                {
                    { UiStrings.MainTypeCode(), UiStrings.MainTypeText() },
                    { UiStrings.SubTypeCode(), UiStrings.SubTypeText() },
                    { UiStrings.CustomerTypeCode(), UiStrings.CustomerTypeText() },
                    { UiStrings.SupplierTypeCode(), UiStrings.SupplierTypeText() },
                    { UiStrings.BankTypeCode(), UiStrings.BankTypeText() },
                };

                foreach (DataRow row in xAccount.Dt_Get.Rows)
                {
                    // 1) ترجمة النص
                    string raw = row[UiStrings.AccountTypeColumn()].ToString();
                    // An unknown type code falls back to its raw value rather than a blank; a
                    // DBNull type becomes an empty string through ToString.
                    row[MessageTexts.AccountTypeDisplayColumn()] = typeDisplayMap.ContainsKey(raw) ? typeDisplayMap[raw] : raw;

                    // 2) ترجمة مستوى الحساب (أساسي / فرعي)
                    if (row[UiStrings.IsMainColumn()] != DBNull.Value)
                    {
                        // A level of 1 shows the main-level text, any other non-null number such
                        // as 0 or 2 shows the sub-level text, and DBNull (the else branch) shows
                        // the not-set text.
                        int isMain = Convert.ToInt32(row[UiStrings.IsMainColumn()]);
                        row[MessageTexts.AccountLevelDisplayColumn()] = isMain == 1 ? UiStrings.MainLevelText() : UiStrings.SubLevelText();
                    }
                    else row[MessageTexts.AccountLevelDisplayColumn()] = UiStrings.NotSetText();

                    // Direction is optional. A missing column or DBNull gives the not-set text, 1
                    // gives the credit text, and every other value, 0 included, gives the debit
                    // text.
                    if (row.Table.Columns.Contains(UiStrings.DirectionColumn()) && row[UiStrings.DirectionColumn()] != DBNull.Value)
                    {
                        int dm = Convert.ToInt32(row[UiStrings.DirectionColumn()]);
                        row[MessageTexts.DirectionDisplayColumn()] = dm == 1 ? UiStrings.CreditDirectionText() : UiStrings.DebitDirectionText();
                    }
                    else row[MessageTexts.DirectionDisplayColumn()] = UiStrings.NotSetText();
                }

                // مرّر النسخة المعبأة إلى RunWorkerCompleted بدلاً من الاستعلام مرة أخرى
                e.Result = xAccount.Dt_Get.Copy();
                // Code 0 is written only after the copy is in e.Result, so a failure anywhere
                // above lands in the catch with code 2 and the exception as the result.
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                AppSettings2.Default.ErrType = 2;
                e.Result = ex;
            }
        }

        /// <summary>
        /// Runs on the UI thread after LoadAccountData. On success it binds the grid, refreshes the
        /// tree and toolbar and sets view-only mode. Codes other than 0, 1 and 2 produce no message
        /// at all.
        /// </summary>
        private void OnLoadAccountCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (AppSettings2.Default.ErrType == 0)
            {
                // Setting IsNew returns the form to add mode after every successful grid load, so
                // the next save inserts unless ShowAccountDetails opens an account and sets it
                // false first.
                AppSettings2.Default.IsNew = true;
                // The worker's copy replaces Dt_Get; if e.Result is not a DataTable, the grid
                // binds to Dt_Get as the worker left it.
                if (e.Result is DataTable tbl)
                {
                    xAccount.Dt_Get = tbl;  // نسخة معبأة من الـ Worker
                }
                gridControl.DataSource = xAccount.Dt_Get;
                _accountGridDataLoaded = true;
                // The tree is marked stale on every load but rebuilt only when its panel is
                // visible.
                InvalidateAccountTree();
                BindGridEvents();
                if (IsTreePanelVisible())
                {
                    RefreshAccountTree(true);
                }

                // Unsubscribing before subscribing keeps exactly one OnParentAccountChanged
                // handler across repeated loads.
                LookUpParent.EditValueChanged -= OnParentAccountChanged;
                LookUpParent.EditValueChanged += OnParentAccountChanged;
                EnableToolbarButtons();
                // The form is view-only when it was opened that way or when the user can neither
                // add nor edit; either right alone keeps it editable.
                SetViewOnly(viewOnly || (!CurrentPermission.CanAdd && !CurrentPermission.CanEdit));
            }
            else if (AppSettings2.Default.ErrType == 2)
            {
                ReportError(e.Result as Exception, MessageTexts.AccountGridLoadError(), MessageTexts.DataLoadError());
            }
            else if (AppSettings2.Default.ErrType == 1)
            {
                xClsMain.ShowErrorAlert(UiStrings.ConnectionErrorMessage());
            }
        }

        /// <summary>
        /// Attaches the cell-editor and focus-change handlers to the grid's main view. The -=
        /// before each += prevents duplicate handlers, since this runs after every successful load.
        /// If the main view is not a GridView, nothing is attached.
        /// </summary>
        private void BindGridEvents()
        {
            if (gridControl.MainView is not GridView gridView)
            {
                return;
            }

            gridView.CustomRowCellEdit -= OnCustomRowCellEdit;
            gridView.CustomRowCellEdit += OnCustomRowCellEdit;
            gridView.FocusedRowChanged -= OnFocusedRowChanged;
            gridView.FocusedRowChanged += OnFocusedRowChanged;
        }

        #endregion

        #region Save Data in this form

        /// <summary>
        /// DoWork for save: validates, checks duplicates, inserts or updates through xAccount, then
        /// re-reads Dt_Get. Outcome codes are 1 for no connection, 4 for a validation message, 3
        /// for a duplicate kind, 2 for any other exception and 0 for success.
        /// </summary>
        private void SaveAccount(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xAccount.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }

                // For a new account the id is reset to 0 and a code is generated before
                // validation, so ValidateBeforeSave and GetDuplicateKind both see the code that
                // will be inserted.
                if (AppSettings2.Default.IsNew)
                {
                    xAccount.AccountID = 0;
                    xAccount.Get_AccCode();
                }

                // _systemEditUnlockActive is passed to the validator together with the add/edit
                // flag; a failed validation stores its message for OnSaveAccountCompleted to show.
                AccountSaveValidationResult validation = _accountValidation.ValidateBeforeSave(xAccount, AppSettings2.Default.IsNew, _systemEditUnlockActive);
                if (!validation.IsValid)
                {
                    AppSettings2.Default.ErrType = 4;
                    e.Result = validation.Message;
                    return;
                }

                // Duplicate checking runs only after validation passes. The kind itself is
                // returned so the completed handler can choose a phone-specific message.
                AccountDuplicateKind duplicateKind = _accountValidation.GetDuplicateKind(xAccount, AppSettings2.Default.IsNew);
                if (duplicateKind != AccountDuplicateKind.None)
                {
                    AppSettings2.Default.ErrType = 3;
                    e.Result = duplicateKind;
                    return;
                }

                // IsNew ends true after an insert and false after an update, and
                // OnSaveAccountCompleted reads it to pick the add or edit branch.
                if (AppSettings2.Default.IsNew)
                {
                    xAccount.Insert();

                    AppSettings2.Default.IsNew = true;
                }
                else
                {
                    xAccount.Update();

                    AppSettings2.Default.IsNew = false;
                }

                // The account list is re-read after the write while still off the UI thread.
                xAccount.Data_Get();
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Exceptions that MelroliaErrorHandling classifies as user-facing validation are
                // shown as plain messages under code 4; all others fall to code 2 with the
                // exception object.
                AppSettings2.Default.ErrType = 4;
                e.Result = ex.Message;
            }
            catch (Exception ex)
            {
                AppSettings2.Default.ErrType = 2;
                e.Result = ex;
            }
        }

        /// <summary>
        /// Shows the outcome of SaveAccount on the UI thread, switching on the code the worker
        /// wrote.
        /// </summary>
        private void OnSaveAccountCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    // When IsNew is true it logs an Add, clears the form and focuses the name
                    // field for the next entry. When false it logs an Edit and keeps the form
                    // filled.
                    if (AppSettings2.Default.IsNew)
                    {
                        LogAccountChange(UiStrings.AddAction(), xAccount);
                        xClsMain.ShowAlert(MessageTexts.AccountSaved());
                        ClearForm();             // تفريغ الحقول بعد الحفظ
                        TxtAccountName.Focus();  // التركيز على اسم الحساب
                    }
                    else
                    {
                        LogAccountChange(UiStrings.EditAction(), xAccount);
                        xClsMain.ShowAlert(MessageTexts.AccountUpdated());
                    }
                    LoadAccountGrid();

                    if (!AppSettings2.Default.IsNew && !CurrentPermission.CanEdit)
                    {
                        SetViewOnly(true);
                    }
                    break;

                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.SaveConnectionErrorMessage());
                    break;

                case 2:
                    ReportError(e.Result as Exception, MessageTexts.AccountSaveErrorLog(), MessageTexts.AccountSaveError());
                    break;

                case 3:
                    object duplicateResult = e.Result;
                    // A result that is not an AccountDuplicateKind is treated as Unknown, so
                    // ShowDuplicateAccountAlert always receives a value.
                    AccountDuplicateKind kind = duplicateResult is AccountDuplicateKind typedKind ? typedKind : AccountDuplicateKind.Unknown;

                    // Phone duplicates get their own message; every other kind goes to
                    // ShowDuplicateAccountAlert.
                    if (kind == AccountDuplicateKind.Phone)
                    {
                        xClsMain.ShowValidationAlert(MessageTexts.PhoneAlreadyExists());
                        break;
                    }

                    ShowDuplicateAccountAlert(kind);
                    break;

                case 4:
                    // Code 4 shows the message carried in e.Result; a null result shows the
                    // placement-invalid text instead.
                    xClsMain.ShowValidationAlert(e.Result?.ToString() ?? MessageTexts.AccountPlacementInvalid());
                    break;
            }
        }

        #endregion

        #region Load data with ID

        /// <summary>
        /// DoWork for opening one account: Data_Get_WithID fills Dt_Get_WithID, and a copy of it
        /// goes to e.Result for ShowAccountDetails, with the usual codes 1 and 2 on failure.
        /// </summary>
        private void LoadAccountWithId(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xAccount.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }

                xAccount.Data_Get_WithID();
                // مرر نسخة الـ DataTable فقط إلى RunWorkerCompleted
                e.Result = xAccount.Dt_Get_WithID.Copy();
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                AppSettings2.Default.ErrType = 2;
                e.Result = ex;
            }
        }

        /// <summary>
        /// Completed handler for LoadAccountWithId: fills the editor from the first returned row,
        /// switches to edit mode, and applies the view-only and visibility rules. An empty or
        /// missing table shows the no-data warning, code 1 shows the connection message and code 2
        /// reports the exception.
        /// </summary>
        private void ShowAccountDetails(object sender, RunWorkerCompletedEventArgs e)
        {
            // تعيين النص المعروض للنوع كما جاء من DB المباشر

            var typeDisplayMap = new Dictionary<string, string>
{
    { UiStrings.MainTypeCode(), UiStrings.MainTypeText() },
    { UiStrings.SubTypeCode(), UiStrings.SubTypeText() },
    { UiStrings.CustomerTypeCode(), UiStrings.CustomerTypeText() },
    { UiStrings.SupplierTypeCode(), UiStrings.SupplierTypeText() },
    { UiStrings.BankTypeCode(), UiStrings.BankTypeText() },
};

            // The map above turns stored type codes into the same display texts that
            // InitAccountTypes puts in CmbAccountType, so the combo can show the loaded type.
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    if (e.Result is DataTable tbl && tbl.Rows.Count > 0)
                    {
                        xAccount.Dt_Get_WithID = tbl;

                        // These handlers are detached while the controls are filled, so setting
                        // the radios, parent and category does not run the change logic against a
                        // half-filled form. The finally block reattaches them even if filling
                        // throws.
                        RdMain.CheckedChanged -= OnMainAccountChecked;
                        RdSub.CheckedChanged -= OnSubAccountChecked;
                        LookUpParent.EditValueChanged -= OnParentAccountChanged;
                        CmbAccountCat.EditValueChanged -= OnAccountCategoryChanged;

                        // _fillingForm marks the same filling window for code that stays attached,
                        // and the finally block clears it.
                        _fillingForm = true;
                        try
                        {
                            // Only the first row is used; any extra rows are ignored.
                            DataRow row = tbl.Rows[0];

                            TxtAccountCode.Text = row[UiStrings.AccountCodeColumn()].ToString();
                            TxtAccountName.Text = row[UiStrings.AccountNameColumn()].ToString();
                            // A DBNull main flag counts as a sub account: isMain is false, so
                            // RdSub is checked.
                            bool isMain = row[UiStrings.IsMainColumn()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.IsMainColumn()]);
                            RdMain.Checked = isMain;
                            RdSub.Checked = !isMain;
                            // A DBNull parent id clears the lookup by setting its value to null.
                            LookUpParent.EditValue = row[UiStrings.ParentIdColumn()] != DBNull.Value ? row[UiStrings.ParentIdColumn()] : null;
                            // caption النوع
                            string raw = row[UiStrings.AccountTypeColumn()].ToString();
                            // Type codes that are not in the map are shown as their raw text.
                            CmbAccountType.EditValue = typeDisplayMap.TryGetValue(raw, out string display) ? display : raw;
                            CmbAccountCat.EditValue = row[UiStrings.CategoryIdColumn()];
                            TxtNotes.Text = row[UiStrings.NotesColumn()].ToString();
                            TxtEmail.Text = row[UiStrings.EmailColumn()]?.ToString() ?? UiStrings.EmptyValueText();
                            TxtPhone.Text = row[UiStrings.PhoneColumn()]?.ToString() ?? UiStrings.EmptyValueText();
                            TxtAddress.Text = row[UiStrings.AddressColumn()]?.ToString() ?? UiStrings.EmptyValueText();
                            TxtContactPerson.Text = row[UiStrings.ContactPersonColumn()]?.ToString() ?? UiStrings.EmptyValueText();
                            ChkIsDefault.Checked = Convert.ToBoolean(row[UiStrings.IsDefaultColumn()]);
                            TxtCreditLimit.Text = row[UiStrings.CreditLimitColumn()] != DBNull.Value ? Convert.ToDecimal(row[UiStrings.CreditLimitColumn()]).ToString() : UiStrings.EmptyValueText();
                            // Direction changes only when the column exists and holds a value;
                            // otherwise the radios and DMType keep their previous state. For
                            // example, 0 sets DMType to 0 and checks RdMaden, and 1 sets DMType to
                            // 1 and checks RdDaen.
                            if (row.Table.Columns.Contains(UiStrings.DirectionColumn()) && row[UiStrings.DirectionColumn()] != DBNull.Value)
                            {
                                int direction = Convert.ToInt32(row[UiStrings.DirectionColumn()]);
                                xAccount.DMType = (Account.AccountDirection)(direction == 0 ? 0 : 1);
                                RdMaden.Checked = direction == 0;
                                RdDaen.Checked = direction == 1;
                            }

                            // The price tier defaults to 1 when the column is missing or DBNull.
                            // Any value outside 1..4, such as 0 or 5, is also reset to 1, so it
                            // always matches a row of the lookup built in InitPriceTierLookup.
                            int loadedPriceTier = 1;
                            if (row.Table.Columns.Contains(UiStrings.PriceTierColumn()) && row[UiStrings.PriceTierColumn()] != DBNull.Value)
                            {
                                loadedPriceTier = Convert.ToInt32(row[UiStrings.PriceTierColumn()]);
                            }

                            if (loadedPriceTier < 1 ||
                                loadedPriceTier > 4)
                            {
                                loadedPriceTier = 1;
                            }

                            LkpDefaultPriceTier.EditValue = loadedPriceTier;
                            // LoadAccountFromRow runs after the visible fields are set, still
                            // inside the filling window with the handlers detached.
                            LoadAccountFromRow(row);

                            // IsNew must be false before IsSystemAccountLocked is called, since
                            // that check returns false whenever IsNew is true.
                            AppSettings2.Default.IsNew = false;
                            // When IsSystemAccountLocked is false, PopulateForm(false) runs; when
                            // it is true, only the category is synced from the parent.
                            if (!IsSystemAccountLocked())
                            {
                                PopulateForm(false);
                            }
                            else
                            {
                                SyncCategoryFromParent();
                            }

                            // The pending view-only request is applied once and then reset to
                            // false, so the next opened account starts editable unless view-only
                            // is requested again.
                            SetViewOnly(_pendingViewOnly);
                            ApplyEditVisibility();

                            viewOnly = _pendingViewOnly;
                            _pendingViewOnly = false;
                            EnableToolbarButtons();
                            // After an Edit click the editor group is shown, Save appears only
                            // with edit rights, and without them the form is view-only. The flag
                            // is then cleared, so this happens once per click.
                            if (_showEditorAfterEditClick)
                            {
                                if (layoutControlGroup1 != null)
                                {
                                    layoutControlGroup1.Visibility = LayoutVisibility.Always;
                                }
                                BtnSave.Visibility = CurrentPermission.CanEdit ? BarItemVisibility.Always : BarItemVisibility.Never;
                                SetViewOnly(!CurrentPermission.CanEdit);
                                ApplyEditVisibility();
                                _showEditorAfterEditClick = false;
                            }
                        }
                        finally
                        {
                            RdMain.CheckedChanged += OnMainAccountChecked;
                            RdSub.CheckedChanged += OnSubAccountChecked;
                            LookUpParent.EditValueChanged += OnParentAccountChanged;
                            CmbAccountCat.EditValueChanged += OnAccountCategoryChanged;
                            _fillingForm = false;
                        }
                    }
                    else
                    {
                        // No rows means the account was not found. The return skips the break and
                        // leaves the form untouched, and no handlers were detached on this path.
                        MessageBox.Show(MessageTexts.NoDataFound(), UiStrings.WarningCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    break;

                case 1:
                    MessageBox.Show(UiStrings.ConnectionErrorMessage(), MessageTexts.ConnectionErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;

                case 2:
                    ReportError(e.Result as Exception, MessageTexts.AccountDetailsLoadErrorLog(), MessageTexts.AccountDetailsLoadError());
                    break;
            }
        }

        #endregion

        #region Delete Data

        /// <summary>
        /// DoWork for delete: xAccount.Delete() removes the account whose id OnDeleteAccountClick
        /// stored. A false return gives code 2 with no exception, which ReportError shows as the
        /// plain delete-failed message.
        /// </summary>
        private void DeleteAccount(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xAccount.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }
                bool delete = xAccount.Delete();

                AppSettings2.Default.ErrType = delete ? (sbyte)0 : (sbyte)2;
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Only an InvalidOperationException that MelroliaErrorHandling marks as
                // user-facing becomes code 3 with its message; any other exception, including
                // other user-facing types, becomes code 2.
                AppSettings2.Default.ErrType = 3;
                e.Result = ex.Message;
            }
            catch (Exception ex)
            {
                AppSettings2.Default.ErrType = 2;
                e.Result = ex;
            }
        }

        /// <summary>
        /// Shows the delete outcome. Code 0 logs the action with the pending id, code and name,
        /// shows a confirmation, then reloads the grid.
        /// </summary>
        private void OnDeleteAccountCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    LogAccountAction(_pendingDeleteId, _pendingDeleteCode, _pendingDeleteName);
                    xClsMain.ShowAlert(MessageTexts.AccountDeleted());
                    LoadAccountGrid();
                    break;

                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.ConnectionErrorMessage());
                    break;

                case 3:
                    // Code 3 shows the worker's message when it is a non-blank string, and the
                    // generic delete-failed text otherwise.
                    xClsMain.ShowValidationAlert(e.Result as string is string deleteMsg && !string.IsNullOrWhiteSpace(deleteMsg)
                        ? deleteMsg
                        : MessageTexts.DeleteFailed());
                    break;

                // The default case covers code 2 and any unexpected value. e.Result as Exception
                // is null after a false Delete() result, so ReportError falls back to the plain
                // alert.
                default:
                    ReportError(e.Result as Exception, MessageTexts.AccountDeleteErrorLog(), MessageTexts.DeleteFailed());
                    break;
            }
        }

        #endregion



        /// <summary>
        /// Builds a four-row value/name table for the default price tier lookup, with values 1 to
        /// 4, the value column hidden and 1 preselected. It returns without change when the lookup
        /// control is null.
        /// </summary>
        private void InitPriceTierLookup()
        {
            if (LkpDefaultPriceTier is null)
            {
                return;
            }

            DataTable priceTierSource = new DataTable();
            priceTierSource.Columns.Add(UiStrings.ValueColumn(), typeof(int));
            priceTierSource.Columns.Add(UiStrings.NameColumn(), typeof(string));
            priceTierSource.Rows.Add(new object[] { 1, MessageTexts.PriceTier1() });
            priceTierSource.Rows.Add(new object[] { 2, MessageTexts.PriceTier2() });
            priceTierSource.Rows.Add(new object[] { 3, MessageTexts.PriceTier3() });
            priceTierSource.Rows.Add(new object[] { 4, MessageTexts.PriceTier4() });

            var priceTierProps = LkpDefaultPriceTier.Properties;
            // DataSource is cleared before the columns and members are reset, then assigned again
            // with the new table.
            priceTierProps.DataSource = null;
            priceTierProps.Columns.Clear();
            priceTierProps.DisplayMember = UiStrings.NameColumn();
            priceTierProps.ValueMember = UiStrings.ValueColumn();
            priceTierProps.DataSource = priceTierSource;
            priceTierProps.NullText = UiStrings.EmptyValueText();
            priceTierProps.PopupSizeable = false;
            priceTierProps.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(UiStrings.NameColumn(), MessageTexts.PriceTierCaption()));
            priceTierProps.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(UiStrings.ValueColumn(), UiStrings.ValueColumn()) { Visible = false });
            LkpDefaultPriceTier.EditValue = 1;
        }

        /// <summary>
        /// Fills the parent and category lookups, the account-type combo, the price tier lookup and
        /// the currency lookup, then loads the currency policy from the account after
        /// LoadCurrencyLookup. The combo holds display texts only, and OnAccountTypeChanged maps
        /// the chosen text back to a type code.
        /// </summary>
        private void InitAccountTypes()
        {
            LoadParentLookup();
            LoadCategoryLookup();

            // قاموس: النص المعروض → رمز النوع
            var typeMapping = new Dictionary<string, string>
    {
        { UiStrings.MainTypeText(), UiStrings.MainTypeCode() },
        { UiStrings.SubTypeText(), UiStrings.SubTypeCode() },
        { UiStrings.CustomerTypeText(), UiStrings.CustomerTypeCode() },
        { UiStrings.SupplierTypeText(), UiStrings.SupplierTypeCode() },
        { UiStrings.BankTypeText(), UiStrings.BankTypeCode() },
    };

            // تنظيف القائمة قبل الإضافة
            CmbAccountType.Properties.Items.Clear();

            // إضافة النصوص المعروضة فقط
            foreach (var key in typeMapping.Keys)
            {
                CmbAccountType.Properties.Items.Add(key);
            }

            // عند تغيير الاختيار، خزّن رمز النوع في الخاصية
            CmbAccountType.SelectedIndexChanged -= OnAccountTypeChanged;
            // Unsubscribing first keeps a single handler if InitAccountTypes runs more than once.
            CmbAccountType.SelectedIndexChanged += OnAccountTypeChanged;
            InitPriceTierLookup();
            LoadCurrencyLookup();
            LoadCurrencyPolicyFromAccount();
        }

        /// <summary>
        /// Maps the selected display text back to its type code and stores it in
        /// xAccount.AccountType. A text that is not in the map, such as an empty combo, leaves the
        /// previous code unchanged.
        /// </summary>
        private void OnAccountTypeChanged(object sender, EventArgs e)
        {
            var arToEn = new Dictionary<string, string>
    {
        { UiStrings.MainTypeText(), UiStrings.MainTypeCode() },
        { UiStrings.SubTypeText(), UiStrings.SubTypeCode() },
        { UiStrings.CustomerTypeText(), UiStrings.CustomerTypeCode() },
        { UiStrings.SupplierTypeText(), UiStrings.SupplierTypeCode() },
        { UiStrings.BankTypeText(), UiStrings.BankTypeCode() },
    };

            string key = CmbAccountType.Text; // النص المعروض
            if (arToEn.TryGetValue(key, out string eng))
            {
                xAccount.AccountType = eng; // تخزين رمز النوع في الكائن
            }
        }

        /// <summary>
        /// Binds the category lookup to xAccountCategory.Dt_Get_Lkp, with the name column as
        /// display and the id column as value. It generates the columns, captions code and name,
        /// and hides the id, SafeBank and group columns; each column is touched only if
        /// PopulateColumns created it.
        /// </summary>
        private void InitCategoryLookup()
        {
            xAccountCategory.Data_Get_Lkp();
            CmbAccountCat.Properties.DataSource = xAccountCategory.Dt_Get_Lkp;
            CmbAccountCat.Properties.DisplayMember = UiStrings.CategoryNameColumn();
            CmbAccountCat.Properties.ValueMember = UiStrings.CategoryIdColumn();

            CmbAccountCat.Properties.PopulateColumns();

            if (CmbAccountCat.Properties.Columns[UiStrings.CategoryCodeColumn()] != null)
            {
                CmbAccountCat.Properties.Columns[UiStrings.CategoryCodeColumn()].Caption = UiStrings.CategoryCodeCaption();
            }

            if (CmbAccountCat.Properties.Columns[UiStrings.CategoryNameColumn()] != null)
            {
                CmbAccountCat.Properties.Columns[UiStrings.CategoryNameColumn()].Caption = UiStrings.CategoryNameCaption();
            }

            if (CmbAccountCat.Properties.Columns[UiStrings.CategoryIdColumn()] != null)
            {
                CmbAccountCat.Properties.Columns[UiStrings.CategoryIdColumn()].Visible = false;
            }

            if (CmbAccountCat.Properties.Columns[UiStrings.SafeBankColumn()] != null)
            {
                CmbAccountCat.Properties.Columns[UiStrings.SafeBankColumn()].Visible = false;
            }

            if (CmbAccountCat.Properties.Columns[UiStrings.CategoryGroupColumn()] != null)
            {
                CmbAccountCat.Properties.Columns[UiStrings.CategoryGroupColumn()].Visible = false;
            }

            CmbAccountCat.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoComplete;
            CmbAccountCat.Properties.AutoSearchColumnIndex = 1; // تبحث على الاسم الظاهر
        }

        /// <summary>
        /// Sets the default layout: hides the type, category and nature-unlock items, shows and
        /// positions the main/sub radios, and styles the inherited summary label.
        /// ApplyEditVisibility then re-shows the hidden controls when IsSystemAccountLocked is
        /// true. It returns at once on a disposed or disposing form.
        /// </summary>
        private void ConfigureViewLayout()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            try
            {
                // إخفاء الحقل افتراضياً
                if (layoutControlItem9 != null)
                {
                    layoutControlItem9.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                }

                // إخفاء قسم نوع الحساب من واجهة الإضافة
                if (layoutControlItem3 != null)
                {
                    layoutControlItem3.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                }

                // حقول النوع والتصنيف مخفية وللقراءة فقط
                if (CmbAccountType != null)
                {
                    CmbAccountType.Visible = false;
                    CmbAccountType.TabStop = false;
                    CmbAccountType.ReadOnly = true;
                }
                if (CmbAccountCat != null)
                {
                    CmbAccountCat.Visible = false;
                    CmbAccountCat.TabStop = false;
                    CmbAccountCat.ReadOnly = true;
                }

                if (RdMain != null)
                {
                    RdMain.Visible = true;
                    RdMain.TabStop = true;
                    RdMain.AutoCheck = true;
                    RdMain.Text = MessageTexts.MainAccountText();
                    RdMain.Location = new System.Drawing.Point(186, 22);
                    RdMain.Size = new System.Drawing.Size(150, 29);
                    RdMain.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                }

                if (RdSub != null)
                {
                    RdSub.Visible = true;
                    RdSub.TabStop = true;
                    RdSub.AutoCheck = true;
                    RdSub.Text = MessageTexts.SubAccountText();
                    RdSub.Location = new System.Drawing.Point(28, 22);
                    RdSub.Size = new System.Drawing.Size(150, 29);
                    RdSub.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                }
                // A new account with neither radio checked defaults to sub; an existing selection
                // is kept.
                if (AppSettings2.Default.IsNew && RdMain != null && RdSub != null && !RdMain.Checked && !RdSub.Checked)
                {
                    RdSub.Checked = true;
                }

                // layoutControlItem19 gets custom size constraints that fix its height at 54
                // pixels, with a minimum width of 106.
                if (layoutControlItem19 != null)
                {
                    layoutControlItem19.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
                    layoutControlItem19.TextVisible = false;
                    layoutControlItem19.MinSize = new System.Drawing.Size(106, 54);
                    layoutControlItem19.MaxSize = new System.Drawing.Size(0, 54);
                    layoutControlItem19.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
                }

                if (_lblInheritedAccountSummary != null)
                {
                    _lblInheritedAccountSummary.Visible = true;
                    _lblInheritedAccountSummary.AutoEllipsis = true;
                    _lblInheritedAccountSummary.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                    _lblInheritedAccountSummary.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
                    _lblInheritedAccountSummary.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F, System.Drawing.FontStyle.Regular);
                    _lblInheritedAccountSummary.ForeColor = System.Drawing.SystemColors.ControlText;
                    _lblInheritedAccountSummary.BackColor = System.Drawing.Color.Transparent;
                    _lblInheritedAccountSummary.BorderStyle = System.Windows.Forms.BorderStyle.None;
                    _lblInheritedAccountSummary.Padding = new System.Windows.Forms.Padding(0);
                }

                if (layoutControlItemNatureUnlock != null)
                {
                    layoutControlItemNatureUnlock.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                }

                if (layoutControlItem10 != null)
                {
                    layoutControlItem10.Text = UiStrings.SummaryItemCaption();
                }

                // The inherited summary is reset with all-null inputs and false before the
                // visibility rules are applied.
                RefreshInheritedSummary(null, null, null, null, false);
                ApplyEditVisibility();
            }
            catch (ObjectDisposedException)
            {
                // الشاشة تُصرَّف أثناء التحميل
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Returns true only for an existing account, with IsNew false and AccountID above 0,
        /// opened while _systemEditUnlockActive is set and confirmed by IsAccountSystem. Design
        /// mode and every other case return false.
        /// </summary>
        private bool IsSystemAccountLocked()
        {
            if (IsInDesignModeSafe())
            {
                return false;
            }

            if (AppSettings2.Default.IsNew || !_systemEditUnlockActive || xAccount == null || xAccount.AccountID <= 0)
            {
                return false;
            }

            try
            {
                // A successful check clears the reported flag, so a later failure alerts the user
                // again.
                bool isSystem = xAccount.IsAccountSystem(xAccount.AccountID);
                _systemMetadataCheckErrorReported = false;
                return isSystem;
            }
            catch (Exception ex)
            {
                // Each failure is logged, but the user is alerted only once until a check
                // succeeds. The method then returns false, so the type, category and direction
                // controls stay hidden.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    MessageTexts.SystemMetadataCheckFailedLog(),
                    UiStrings.SystemMetadataCheckTitle(),
                    null,
                    MessageTexts.SystemMetadataCheckFailedUser(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                if (!_systemMetadataCheckErrorReported)
                {
                    _systemMetadataCheckErrorReported = true;
                    xClsMain?.ShowErrorAlert(MessageTexts.SystemScopeLoadFailed());
                }

                return false;
            }
        }

        /// <summary>
        /// Shows or hides the type, category, nature-unlock and direction controls together, based
        /// on IsSystemAccountLocked. When true they are visible, focusable, editable and
        /// auto-checking; when false they are hidden, skipped by tab, read-only and non-checking.
        /// It is called from ShowAccountDetails and at the end of ConfigureViewLayout, so it
        /// overrides the defaults set there.
        /// </summary>
        private void ApplyEditVisibility()
        {
            bool kmScope = IsSystemAccountLocked();
            LayoutVisibility visibility = kmScope
                ? LayoutVisibility.Always
                : LayoutVisibility.Never;

            if (layoutControlItem9 != null)
            {
                layoutControlItem9.Visibility = visibility;
            }

            if (layoutControlItem3 != null)
            {
                layoutControlItem3.Visibility = visibility;
            }

            if (layoutControlItemNatureUnlock != null)
            {
                layoutControlItemNatureUnlock.Visibility = visibility;
            }

            if (CmbAccountType != null)
            {
                CmbAccountType.Visible = kmScope;
                CmbAccountType.TabStop = kmScope;
                CmbAccountType.ReadOnly = !kmScope;
            }

            if (CmbAccountCat != null)
            {
                CmbAccountCat.Visible = kmScope;
                CmbAccountCat.TabStop = kmScope;
                CmbAccountCat.ReadOnly = !kmScope;
            }

            if (groupBox1 != null)
            {
                groupBox1.Visible = kmScope;
                groupBox1.TabStop = kmScope;
            }

            if (RdMaden != null)
            {
                RdMaden.Visible = kmScope;
                RdMaden.TabStop = kmScope;
                RdMaden.AutoCheck = kmScope;
            }

            if (RdDaen != null)
            {
                RdDaen.Visible = kmScope;
                RdDaen.TabStop = kmScope;
                RdDaen.AutoCheck = kmScope;
            }
        }
        #endregion
    }
}
