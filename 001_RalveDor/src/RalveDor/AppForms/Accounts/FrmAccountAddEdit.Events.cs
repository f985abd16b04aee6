/*
 * Handles the toolbar and editor events that drive the account form: toggling the tree panel,
 * adding a category, saving, opening an account for edit, and starting a new one. Save and edit
 * check permissions first and prepare data on the UI thread. They then start the BgwSave or
 * BgwEdit background worker, skipping the start if that worker is already busy.
 * AppSettings2.Default.IsNew switches between new and edit mode: the new and edit handlers set it,
 * and save reads it.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using App;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppForms.Accounts
{
    // Remaining UI event handlers
    public partial class FrmAccountAddEdit
    {
        #region DevExpress Event Handlers
        /// <summary>
        /// Hides the tree when both panels show; otherwise shows it. A refresh is requested only
        /// when the tree is shown, with _treeNeedsRefresh as its argument.
        /// </summary>
        private void OnSplitPanelToggled(object sender, EventArgs e)
        {
            if (splitContainerControl1 == null)
                return;

            if (splitContainerControl1.PanelVisibility == SplitPanelVisibility.Both)
            {
                HideTreePanel();
            }
            else
            {
                ShowTreePanel();
                RefreshAccountTree(_treeNeedsRefresh);
            }
        }

        private void OnAccountCategoryButtonPressed(object sender, ButtonPressedEventArgs e)
        {
            // Any button other than the glyph just opens the category list; the glyph opens the
            // category dialog.
            if (e.Button.Kind != ButtonPredefines.Glyph)
            {
                CmbAccountCat.ShowPopup();
                return;
            }

            try
            {
                string addedName = null;
                using (var frm = new AppForms.Partner.FrmAccountCategory())
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    frm.ShowDialog(this);
                    if (frm.IsAdded)
                        addedName = frm.xCategoryName;
                }

                // If the dialog closes without adding a category, the lookup is left untouched.
                if (string.IsNullOrWhiteSpace(addedName))
                    return;

                // The lookup is rebuilt before searching so that the new category is in its
                // DataSource.
                InitCategoryLookup();

                if (CmbAccountCat.Properties.DataSource is DataTable catTable)
                {
                    // Matches by exact, case-sensitive name on the UiStrings.CPW() column and
                    // selects that row's UiStrings.CPv() value. If no row matches, the selection
                    // is unchanged.
                    var addedRow = catTable.AsEnumerable()
                        .FirstOrDefault(r => string.Equals(r[UiStrings.CPW()].ToString(), addedName, StringComparison.Ordinal));
                    if (addedRow != null)
                        CmbAccountCat.EditValue = addedRow[UiStrings.CPv()];
                }
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.ShowErrorAlert(ex, "خطا در باز کردن فرم دسته‌بندی:", this,
                    Models.DaqiqErrorCategory.Accounting, "FrmAccountAddEdit.CmbAccountCatButton_Click");
            }
        }

        private void OnSaveClicked(object sender, ItemClickEventArgs e)
        {
            // The permission needed depends on the mode: CanAdd when IsNew is set, CanEdit
            // otherwise.
            if (AppSettings2.Default.IsNew && !CurrentPermission.CanAdd)
            {
                xClsMain.ShowValidationAlert("شما دسترسی ثبت سند جدید را ندارید.");
                return;
            }

            if (!AppSettings2.Default.IsNew && !CurrentPermission.CanEdit)
            {
                xClsMain.ShowValidationAlert("شما دسترسی اصلاح سند را ندارید.");
                return;
            }

            if (AppSettings2.Default.IsNew)
            {
                xAccount.AccountID = 0;
            }

            var isSystemAccountLocked = IsSystemAccountLocked();
            var currentParentId = GetParentAccountId();
            var hasParentSelection = currentParentId.HasValue;
            // PopulateForm is skipped for locked system accounts. Otherwise its result says
            // whether the chosen parent is usable, and that result blocks the save only when a
            // parent is actually selected.
            if (!isSystemAccountLocked)
            {
                var isValidParentSelection = PopulateForm(false);
                if (hasParentSelection && !isValidParentSelection)
                {
                    xClsMain.ShowValidationAlert("حسابی که انتخاب کرده‌اید سطح بندی ندارد");
                    LookUpParent.Focus();
                    return;
                }
            }

            // Collection must come after PopulateForm and before both validations, which read
            // xAccount.
            CollectAccountFromForm();

            if (!ValidateAccountForSave(true))
                return;

            // This second validation returns a message and a field to focus. On failure, the save
            // stops after moving focus to that field.
            var validationResult = _accountValidation.ValidateBeforeSave(xAccount, AppSettings2.Default.IsNew, false);
            if (!validationResult.IsValid)
            {
                xClsMain.ShowValidationAlert(validationResult.Message);
                if (validationResult.FocusField == AccountFormFocusField.AccountName)
                {
                    TxtAccountName.Focus();
                }
                else if (validationResult.FocusField == AccountFormFocusField.ParentAccount)
                {
                    LookUpParent.Focus();
                }
                else if (validationResult.FocusField == AccountFormFocusField.AccountType)
                {
                    CmbAccountType.Focus();
                }
                else if (validationResult.FocusField == AccountFormFocusField.AccountCategory)
                {
                    CmbAccountCat.Focus();
                }
                return;
            }

            // A click while the save worker is still running is ignored without a message.
            if (!BgwSave.IsBusy)
            {
                BgwSave.RunWorkerAsync();
            }
        }

        private void OnEditClicked(object sender, ItemClickEventArgs e)
        {
            if (!CurrentPermission.CanEdit)
            {
                xClsMain.ShowValidationAlert("شما دسترسی اصلاح سند را ندارید.");
                return;
            }

            var grid = CurrentGridView;
            if (grid == null || grid.FocusedRowHandle < 0)
            {
                xClsMain.ShowValidationAlert("لطفاً ابتدا یک حساب را از لیست انتخاب کنید");
                return;
            }

            // If the focused row is not a DataRowView, the handler ends silently.
            var row = grid.GetFocusedRow() as DataRowView;
            if (row == null)
                return;

            int accID = Convert.ToInt32(row["AccountID"]);
            string accName = row["Nam"]?.ToString() ?? UiStrings.EmptyValueText();
            bool isSystemAccount;
            var systemRaw = row.DataView != null && row.DataView.Table != null && row.DataView.Table.Columns.Contains("IsSystemAccount")
                ? row["IsSystemAccount"]
                : null;
            // The IsSystemAccount value may arrive as a bool, a byte array (a non-zero first byte
            // means true) or a number. For example, 1 or "1" gives true, 0 gives false, and
            // unparsable text gives false.
            if (systemRaw != null && systemRaw != DBNull.Value)
            {
                if (systemRaw is bool b)
                    isSystemAccount = b;
                else if (systemRaw is byte[] bytes)
                    isSystemAccount = bytes.Length > 0 && bytes[0] != 0;
                else if (long.TryParse(Convert.ToString(systemRaw, System.Globalization.CultureInfo.InvariantCulture), out var sysL))
                    isSystemAccount = sysL != 0;
                else
                    isSystemAccount = false;
            }
            else
            {
                // When the grid has no such column, the flag is read through IsAccountSystem. If
                // that call throws, the error is logged and editing stops.
                try
                {
                    isSystemAccount = xAccount.IsAccountSystem(accID);
                }
                catch (Exception ex)
                {
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, "FrmAccountAddEdit.BtnEdit_ItemClick", UiStrings.ael(), null, "خطا در بررسی حساب سیستمی", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                    xClsMain.ShowErrorAlert("خطا در بررسی سیستمی بودن حساب. برای جلوگیری از تغییرات ناخواسته عملیات ویرایش متوقف شد.");
                    return;
                }
            }

            // System accounts can be opened only while _systemEditUnlockActive is set.
            if (isSystemAccount && !_systemEditUnlockActive)
            {
                xClsMain.ShowValidationAlert("حساب '" + accName + "' یک حساب سیستمی است و قابل ویرایش نمی‌باشد.");
                return;
            }

            // The ID and mode are set before the worker starts. A click while BgwEdit is busy
            // still updates them but starts no new load.
            xAccount.AccountID = accID;
            AppSettings2.Default.IsNew = false;
            _pendingViewOnly = !CurrentPermission.CanEdit;
            _showEditorAfterEditClick = true;
            if (!BgwEdit.IsBusy)
            {
                BgwEdit.RunWorkerAsync();
            }
        }

        private void OnNewClicked(object sender, ItemClickEventArgs e)
        {
            if (!CurrentPermission.CanAdd)
            {
                MessageBox.Show("شما دسترسی ثبت سند جدید را ندارید.", "محدودیت دسترسی", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Switches to new mode and clears the flags left by a previous edit click before the
            // account object and editors are reset. The editor group and Save button are then
            // shown in editable mode.
            AppSettings2.Default.IsNew = true;
            _pendingViewOnly = false;
            _showEditorAfterEditClick = false;
            ResetAccountFields();
            ClearForm();

            if (layoutControlGroup1 != null)
                layoutControlGroup1.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
            BtnSave.Visibility = BarItemVisibility.Always;
            SetViewOnly(false);
            LookUpParent.Focus();
        }
        #endregion
    }
}
