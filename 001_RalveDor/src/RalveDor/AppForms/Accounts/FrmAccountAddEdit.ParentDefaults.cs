/*
 * Fills the account add/edit form from the parent account chosen in LookUpParent and controls the
 * form's permission, tree and grid setup. PopulateForm gets the parent's code, name, type,
 * category and direction through ReadParentMetadata, which uses the lookup's own row and falls
 * back to a MySQL view query. It writes those values into the editors and the xAccount model while
 * _fillingForm is raised, can generate a new account code, and then refreshes the
 * inherited-summary label and the optional-field panel. Optional fields are shown when the
 * category id is in OPTIONAL_FIELDS_CAT_IDS or when normalized form text contains one of a set of
 * keywords. OnShown applies permissions and sets the tree panel state, and loading of the account
 * tree waits through _treeNeedsRefresh and _treeLoaded until the grid data exists. Audit logging
 * reports its own failures only once per process.
 */
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Controllers;
using RalveDor.Models;
using RalveDor.Models.ViewModels;
using RalveDor.Permission;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Accounts
{

    public partial class FrmAccountAddEdit : FrmTmp
    {



        #region === Methods ===
        /// <summary>
        /// Returns true only when a parent id above zero is selected and its metadata could be
        /// read. When fillCode is true it also asks xAccount for a new code. Both early false
        /// returns leave the type, category and direction editors unchanged.
        /// </summary>
        private bool PopulateForm(bool fillCode)
        {
            // A missing id and a non-positive id both count as no parent.
            int? parentId = GetParentAccountId();

            // No parent selected: reset the inherited summary and return.
            if (!parentId.HasValue || parentId.Value <= 0)
            {
                // A null parent name makes RefreshInheritedSummary show its prompt text instead of
                // a summary. SyncCategoryFromParent then recomputes the optional fields from
                // whatever category the combo currently holds.
                RefreshInheritedSummary(null, null, null, null, AppSettings2.Default.IsNew);
                SyncCategoryFromParent();
                return false;
            }

            // Look up parent metadata once. The selected lookup row is used first
            // and the account view query as a fallback.
            string parentTypeKey, parentCodeHint, parentAccountName;
            int parentCategoryId;
            string parentCategoryName;
            int parentDirection;
            // ReadParentMetadata returns false both when no row exists and when an exception
            // occurs, so both cases end here with the not-found text in the summary.
            if (!ReadParentMetadata(parentId.Value, out parentCodeHint, out parentAccountName, out parentTypeKey, out parentCategoryId, out parentCategoryName, out parentDirection))
            {
                // The label gets a fixed message in the parent-name slot. The other parts are null
                // and are shown as "-".
                RefreshInheritedSummary("لم يتم العثور على الحساب الأب", null, null, null, AppSettings2.Default.IsNew);
                return false;
            }

            // Setting the values below raises edit events. Handlers such as ApplyCategoryDefaults
            // return early while _fillingForm is true, so category-based defaults cannot overwrite
            // the parent's type and direction. Saving the prior value and restoring it in finally
            // keeps an outer fill active if this call is nested inside one.
            bool wasFilling = _fillingForm;
            _fillingForm = true;
            try
            {
                // The combo gets the display form of the parent's type, while xAccount.AccountType
                // below keeps the raw key.
                CmbAccountType.EditValue = NormalizeAccountType(parentTypeKey);
                // A parent without a category (id 0) clears the combo instead of selecting id 0.
                CmbAccountCat.EditValue = parentCategoryId > 0 ? (object)parentCategoryId : null;
                // Direction 1 means credit, and any other value means debit, including the 0 left
                // when DMType is missing. For example, DMType 2 checks RdMaden.
                RdMaden.Checked = parentDirection != 1;
                RdDaen.Checked = parentDirection == 1;

                // Only new accounts with neither radio selected get "sub" as the default, so an
                // existing choice is never overridden.
                if (AppSettings2.Default.IsNew && RdMain != null && RdSub != null && !RdMain.Checked && !RdSub.Checked)
                {
                    RdSub.Checked = true;
                }

                xAccount.ParentAccountID = parentId;
                // Reads the radio after the possible default above, so a new account normally ends
                // up as a sub account here.
                xAccount.IsMainAccount = RdMain != null && RdMain.Checked;
                xAccount.AccountType = parentTypeKey;
                xAccount.AccountCatID = parentCategoryId;
                // Uses the same rule as the radios: 1 maps to Credit and everything else to Debit.
                xAccount.DMType = parentDirection == 1 ? Account.AccountDirection.Credit : Account.AccountDirection.Debit;
            }
            finally
            {
                _fillingForm = wasFilling;
            }

            if (fillCode)
            {
                try
                {
                    // IsMainAccount and ParentAccountID are set again right before Get_AccCode,
                    // which fills xAccount.AccountCode from them; the next line reads that result.
                    xAccount.IsMainAccount = RdMain.Checked;
                    xAccount.ParentAccountID = parentId;
                    xAccount.Get_AccCode();
                    TxtAccountCode.Text = xAccount.AccountCode;
                }
                catch (Exception ex)
                {
                    // The failure is logged and alerted, but the method continues and still
                    // returns true. TxtAccountCode keeps whatever text it had before.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "AccountAddEdit.FillForm.AccountCode", "آلية سابقة", null, "إنشاء رقم حساب فرعي جديد متسلسل", null, null, null, MelroliaErrorSeverity.Error);
                    xClsMain?.ShowErrorAlert("حدث خطأ أثناء إنشاء رقم الحساب الجديد، الرجاء مراجعة سجل الأخطاء والتنبيهات اليومية.");
                }
            }

            // Shows "code - name" when the parent has a code and only the name otherwise. For
            // example, code "12" and name "Cash" give "12 - Cash".
            string accountPathName = string.IsNullOrWhiteSpace(parentCodeHint)
                ? parentAccountName
                : parentCodeHint + " - " + parentAccountName;
            // The summary receives normalized type text, a direction word chosen by the same
            // 1-versus-other rule, and "-" for a blank category name.
            RefreshInheritedSummary(
                accountPathName,
                NormalizeAccountType(parentTypeKey),
                parentDirection == 1 ? "دائني" : "مديني",
                string.IsNullOrWhiteSpace(parentCategoryName) ? "-" : parentCategoryName,
                AppSettings2.Default.IsNew);

            // The parent's category and text decide whether the optional fields are required. The
            // parent name is passed as the path argument.
            RefreshOptionalFields(
                parentCategoryId,
                parentCategoryName,
                parentCodeHint,
                parentAccountName);

            return true;
        }

        /// <summary>
        /// Every out value is reset to empty or 0 first, so a false return always leaves defaults.
        /// The row behind the lookup's selected key is preferred. The database is queried only when
        /// that row is missing or lacks the AccountType or AccountCatID columns. Any other missing
        /// column gives an empty string or 0 instead of an error.
        /// </summary>
        private bool ReadParentMetadata(
            int parentId,
            out string codeHint,
            out string accountName,
            out string typeKey,
            out int categoryId,
            out string categoryName,
            out int direction)
        {
            codeHint = string.Empty;
            accountName = string.Empty;
            typeKey = string.Empty;
            categoryId = 0;
            categoryName = string.Empty;
            direction = 0;

            try
            {
                DataRow parentRow = null;

                // The pattern match succeeds only when the lookup returns a DataRowView. A null
                // LookUpParent or any other row type leaves parentRow null and forces the query.
                if (LookUpParent?.Properties.GetDataSourceRowByKeyValue(parentId) is DataRowView selectedParentView)
                {
                    parentRow = selectedParentView.Row;
                }

                if (parentRow == null || !parentRow.Table.Columns.Contains("AccountType") ||
                    !parentRow.Table.Columns.Contains("AccountCatID"))
                {
                    DataTable tableGetParentID = new DataTable();
                    // The parent id is sent as a typed Int32 parameter. LIMIT 1 takes a single row
                    // even if the view has several for that account.
                    xAccount.xClsDb.GetData(
                        "SELECT * FROM dbo.getMTMCatAccsWithCats WHERE AccountID = @AccountID LIMIT 1",
                        new MySqlParameter[] { new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = parentId } },
                        tableGetParentID);

                    // A missing account returns false without logging or an alert, unlike the
                    // exception path below.
                    if (tableGetParentID.Rows.Count == 0)
                    {
                        return false;
                    }

                    parentRow = tableGetParentID.Rows[0];
                }

                codeHint = parentRow.Table.Columns.Contains("AccountCode") ? Convert.ToString(parentRow["AccountCode"]) : string.Empty;
                accountName = parentRow.Table.Columns.Contains("AccountName") ? Convert.ToString(parentRow["AccountName"]) : string.Empty;
                typeKey = parentRow.Table.Columns.Contains("AccountType") ? Convert.ToString(parentRow["AccountType"]) : string.Empty;
                // DBNull is checked because Convert.ToInt32 throws on it. A null category leaves
                // categoryId at 0.
                if (parentRow.Table.Columns.Contains("AccountCatID") && parentRow["AccountCatID"] != DBNull.Value)
                {
                    categoryId = Convert.ToInt32(parentRow["AccountCatID"]);
                }

                categoryName = parentRow.Table.Columns.Contains("AccountCatName") ? Convert.ToString(parentRow["AccountCatName"]) : string.Empty;
                // Follows the same DBNull rule. A null DMType leaves direction 0, which callers
                // treat as debit.
                if (parentRow.Table.Columns.Contains("DMType") && parentRow["DMType"] != DBNull.Value)
                {
                    direction = Convert.ToInt32(parentRow["DMType"]);
                }
                // A successful read clears the flag, so the next failure will alert the user
                // again.
                _parentMetadataReadErrorReported = false;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "AccountAddEdit.FillForm.ParentMetadata", "آلية سابقة", null, "استرجاع نوع الحساب الأب وفئته من خادم MySQL", null, null, null, MelroliaErrorSeverity.Error);
                // Every failure is logged, but the alert appears only for the first failure in a
                // run of failures. Repeated parent changes therefore do not stack up error boxes.
                if (!_parentMetadataReadErrorReported)
                {
                    _parentMetadataReadErrorReported = true;
                    xClsMain?.ShowErrorAlert("حدث خطأ أثناء استرجاع بيانات الحساب الأب، الرجاء مراجعة سجل الأخطاء والتنبيهات اليومية.");
                }
                return false;
            }
        }

        /// <summary>
        /// Does nothing until the label exists. A blank parent name shows the prompt text.
        /// Otherwise it joins four labelled parts separated by four spaces, with "-" in place of
        /// any blank part.
        /// </summary>
        private void RefreshInheritedSummary(string parentName, string type, string direction, string category, bool isNew)
        {
            if (_lblInheritedAccountSummary == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(parentName))
            {
                _lblInheritedAccountSummary.Text = "اختر حساباً أباً لعرض التصنيف الموروث";
                return;
            }

            _lblInheritedAccountSummary.Text = "الأب: " + parentName
                + "    النوع: " + (string.IsNullOrWhiteSpace(type) ? "-" : type)
                + "    الطبيعة: " + (string.IsNullOrWhiteSpace(direction) ? "-" : direction)
                + "    الفئة: " + (string.IsNullOrWhiteSpace(category) ? "-" : category);
        }



        /// <summary>
        /// Starts from the category id in CmbAccountCat. A null or non-numeric value becomes 0, and
        /// its name comes from GetCategoryName. When a parent is set and its metadata is read, the
        /// parent's code and a path of parent name plus parent category name are added. The
        /// parent's category replaces the combo's only when the combo has none. For example, an
        /// empty combo and a parent in category 7 give catId 7 and that category's name.
        /// </summary>
        private void SyncCategoryFromParent()
        {
            DevExpress.XtraEditors.BaseEdit categoryEdit = this.CmbAccountCat;
            int start;
            int value;
            if (!int.TryParse(categoryEdit?.EditValue?.ToString(), out value))
                start = 0;
            else
                start = value;
            int catId = start;
            string categoryName = this.GetCategoryName(catId);
            int? parentId = this.GetParentAccountId();
            string accountCode = null;
            string accountPath = null;
            string codeHint;
            string accountName;
            string typeKey;
            int parentCategoryId;
            string parentCategoryName;
            int direction;
            // A read failure here can show the parent-metadata alert. In that case the fields are
            // refreshed from the combo's category alone.
            if (parentId.HasValue && this.ReadParentMetadata(parentId.Value, out codeHint, out accountName, out typeKey, out parentCategoryId, out parentCategoryName, out direction))
            {
                accountCode = codeHint;
                accountPath = accountName + " - " + parentCategoryName;
                if (catId <= 0)
                {
                    catId = parentCategoryId;
                    categoryName = parentCategoryName;
                }
            }
            this.RefreshOptionalFields(catId, categoryName, accountCode, accountPath);
        }

        /// <summary>
        /// Passes the same flag as both required and visible, so a required panel is always shown
        /// expanded by this path.
        /// </summary>
        private void RefreshOptionalFields(int categoryId, string categoryName, string accountCode, string accountPath)
        {
            bool isRequired = this.IsOptionalFieldRequired(categoryId, categoryName, accountCode, accountPath);
            this.SetOptionalFieldsVisibility(isRequired, isRequired);
        }

        /// <summary>
        /// The category id check runs first and returns early. Otherwise the text test decides, so
        /// a non-listed category can still require the fields through matching text.
        /// </summary>
        private bool IsOptionalFieldRequired(int categoryId, string categoryName, string accountCode, string accountPath)
        {
            if (categoryId > 0 && OPTIONAL_FIELDS_CAT_IDS.Contains(categoryId))
                return true;
            // Null parts become empty in the concatenation. Alef variants are folded to plain alef
            // and alef maqsura to yeh, then the text is lowercased invariantly. For example, a
            // name spelled with "إ" matches a keyword written with "ا".
            string sourceText = (categoryName + " - " + accountCode + " - " + accountPath + " - " + this.TxtAccountName?.Text + " - " + this.TxtAccountCode?.Text)
                .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ى', 'ي').ToLowerInvariant();
            string[] keywords = new string[]
            {
                UiStrings.FnT(), UiStrings.Fnr(), UiStrings.ML(), UiStrings.Fns(), UiStrings.lkC(),
                UiStrings.Ml(), MessageTexts.aCT(), UiStrings.lkZ(), UiStrings.gAd(), MessageTexts.aCt(),
                UiStrings.jUh(), UiStrings.jwr(), UiStrings.Jot(), UiStrings.KBg(), UiStrings.lkf(),
                UiStrings.diN(), UiStrings.iuG(), MessageTexts.aCU(), MessageTexts.aCu(), MessageTexts.aCV(),
                UiStrings.KgY(), UiStrings.diL(), UiStrings.dil(), UiStrings.diM(), MessageTexts.aCv()
            };
            // string.Contains is an ordinal, case-sensitive substring test. A keyword therefore
            // matches only if it appears exactly as written in the folded text.
            return keywords.Any(keyword => sourceText.Contains(keyword));
        }

        /// <summary>
        /// Returns an empty string for ids of 0 or less and when nothing matches. It first scans
        /// the combo's DataTable, then falls back to the editor's key lookup when the data source
        /// is not a DataTable or no row matched.
        /// </summary>
        private string GetCategoryName(int categoryId)
        {
            if (categoryId <= 0)
                return string.Empty;
            DataTable categories = this.CmbAccountCat?.Properties?.DataSource as DataTable;
            if (categories != null && categories.Columns.Contains("AccountCatID"))
            {
                bool hasName = categories.Columns.Contains("AccountCatName");
                foreach (DataRow row in categories.Select())
                {
                    // Deleted rows are skipped because reading their current values throws.
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    object idValue = row["AccountCatID"];
                    int id;
                    // The id is compared by invariant-culture integer parsing, so stored values
                    // such as long or decimal 5 still match categoryId 5.
                    if (idValue != null && idValue != DBNull.Value
                        && int.TryParse(Convert.ToString(idValue, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                        && id == categoryId)
                    {
                        // A matching row in a table without a name column returns an empty string
                        // and does not go on to the fallback lookup.
                        if (!hasName)
                            return string.Empty;
                        // Convert.ToString returns an empty string for DBNull, so a null name
                        // gives an empty string.
                        return Convert.ToString(row["AccountCatName"]) ?? string.Empty;
                    }
                }
            }
            DataRowView categoryView = this.CmbAccountCat?.Properties?.GetDataSourceRowByKeyValue(categoryId) as DataRowView;
            if (categoryView != null && categoryView.Row != null && categoryView.Row.RowState != DataRowState.Deleted && categoryView.Row.Table.Columns.Contains("AccountCatName"))
                return Convert.ToString(categoryView.Row["AccountCatName"]) ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Stores required in _optionalFieldsRequired. The two layout items, TxtCreditLimit and the
        /// toggle button follow required alone. LycFeldsAddition and the panel are shown only when
        /// required and visible are both true, and the toggle button's state follows that same
        /// combination. Every control is null-checked, so this can run before all of them exist.
        /// </summary>
        private void SetOptionalFieldsVisibility(bool required, bool visible)
        {
            _optionalFieldsRequired = required;
            DevExpress.XtraLayout.Utils.LayoutVisibility v = required ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            if (this.layoutControlItem14 != null)
                ((BaseLayoutItem)this.layoutControlItem14).Visibility = v;
            if (this.layoutControlItem8 != null)
                ((BaseLayoutItem)this.layoutControlItem8).Visibility = v;
            if (this.LycFeldsAddition != null)
                ((BaseLayoutItem)this.LycFeldsAddition).Visibility = required & visible ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            if (this.panelOptionalFields != null)
                ((Control)this.panelOptionalFields).Visible = required & visible;
            if (this.TxtCreditLimit != null)
                ((Control)this.TxtCreditLimit).Visible = required;
            if (this.btnToggleOptionalFields != null)
                ((Control)this.btnToggleOptionalFields).Visible = required;
            this.UpdateOptionalFieldsButton(required & visible);
        }

        /// <summary>
        /// Maps account-type codes and labels, case-insensitively, to one display label and returns
        /// any unknown value trimmed. Null becomes an empty string. For example, " a " trims to
        /// "a", matches "A", and returns the debit label.
        /// </summary>
        private string NormalizeAccountType(string typeText)
        {
            // The dictionary is rebuilt on every call. Add throws if two keys compare equal
            // ignoring case, so the keys taken from UiStrings and MessageTexts must stay distinct
            // from each other and from the literal keys.
            Dictionary<string, string> dictionary = new Dictionary<string, string>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
            dictionary.Add("A", "مدين");
            dictionary.Add("L", "دائن");
            dictionary.Add("M", "مزدوج");
            dictionary.Add("MAIN_ASSET", UiStrings.dpu());
            dictionary.Add("MAIN_LIABILITY", UiStrings.dnD());
            dictionary.Add("مدين", "مدين");
            dictionary.Add("دائن", "دائن");
            dictionary.Add(MessageTexts.abq(), "دائن");
            dictionary.Add("مزدوج", "مزدوج");
            dictionary.Add(UiStrings.dpu(), UiStrings.dpu());
            dictionary.Add(UiStrings.Fv(), UiStrings.dpu());
            dictionary.Add(UiStrings.dnD(), UiStrings.dnD());
            dictionary.Add(UiStrings.DTN(), UiStrings.dnD());
            string key = (typeText ?? string.Empty).Trim();
            string str;
            if (!dictionary.TryGetValue(key, out str))
                return key;
            return str;
        }

        /// <summary>
        /// Sets type and direction from the chosen category, but not while lookups are initializing
        /// or the form is being filled. A null or non-numeric category, or one outside the
        /// supplier, customer, employee and cashbox ids, changes nothing and shows no notification.
        /// </summary>
        private void ApplyCategoryDefaults()
        {
            if (this._initializingLookups || this._fillingForm)
                return;
            object editValue = ((BaseEdit)this.CmbAccountCat).EditValue;
            if (editValue == null)
                return;
            int categoryId;
            if (!int.TryParse(editValue.ToString(), out categoryId))
                return;
            string type = null;
            bool? isDebit = new bool?();
            // The supplier category gets the credit-type text from MessageTexts.abq() and the
            // credit direction. That same text is a key in NormalizeAccountType that maps to the
            // credit label.
            if (categoryId == SUPPLIER_CAT_ID)
            {
                type = MessageTexts.abq();
                isDebit = new bool?(false);
            }
            else if (categoryId == CUSTOMER_CAT_ID ||
                     categoryId == EMPLOYEE_CAT_ID ||
                     CASHBOX_CAT_IDS.Contains(categoryId))
            {
                // Customer, employee and any listed cashbox category all get the debit type and
                // direction.
                type = "مدين";
                isDebit = new bool?(true);
            }
            if (type == null)
                return;
            ((BaseEdit)this.CmbAccountType).EditValue = type;
            // isDebit always has a value here because type is set only together with it, so
            // exactly one radio ends up checked.
            this.RdMaden.Checked = isDebit.GetValueOrDefault();
            this.RdDaen.Checked = isDebit.HasValue && !isDebit.Value;
            MelroliaNotificationService.Show("فئة الحساب", "تم تعيين نوع الحساب '" + type + "' وطبيعة الحساب تلقائياً بناءً على الفئة المحددة (" + (isDebit.GetValueOrDefault() ? "مديني" : "دائني"), 5000);
        }
        /// <summary>
        /// Resolves permissions only after base.OnShown has run. A user without view permission
        /// gets a message and the form closes, and none of the later setup runs. Browse mode forces
        /// view-only, hides Save and hides layoutControlGroup1. Otherwise view-only applies when
        /// the user can neither add nor edit. The tree is then hidden or shown and loaded.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this._pr = RalveDor.Permission.PermissionService.For(this.ThisForm);
            if (!this.CurrentPermission.CanView)
            {
                MessageBox.Show("ليس لديك صلاحية لعرض بيانات الحسابات.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.Close();
            }
            else
            {
                this.EnableToolbarButtons();
                if (this.StartInBrowseMode)
                {
                    this.SetViewOnly(true);
                    ((BarItem)this.BtnSave).Visibility = BarItemVisibility.Never;
                    if (this.layoutControlGroup1 != null)
                        ((BaseLayoutItem)this.layoutControlGroup1).Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                }
                else
                {
                    // Either add or edit permission is enough to keep the form editable.
                    this.viewOnly = !this.CurrentPermission.CanAdd && !this.CurrentPermission.CanEdit;
                    this.SetViewOnly(this.viewOnly);
                }
                if (this.StartWithGroup1Hidden && this.layoutControlGroup1 != null)
                    ((BaseLayoutItem)this.layoutControlGroup1).Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                if (this.StartWithTreeHidden)
                {
                    this.HideTreePanel();
                    this.UpdateToggleTreeCaption(false);
                }
                else
                {
                    this.ShowTreePanel();
                    // Passes force false, so the tree is bound only if it has not been loaded yet
                    // or has been flagged for refresh.
                    this.RefreshAccountTree(false);
                }
            }
        }

        /// <summary>
        /// Save is enabled by either add or edit permission. The grid row button caption also
        /// switches between edit and browse to match the edit permission.
        /// </summary>
        private void EnableToolbarButtons()
        {
            ((BarItem)this.BtnNew).Enabled = this.CurrentPermission.CanAdd;
            ((BarItem)this.BtnDelete).Enabled = this.CurrentPermission.CanDelete;
            ((BarItem)this.BtnUpdate).Enabled = this.CurrentPermission.CanEdit;
            ((BarItem)this.BtnSave).Enabled = this.CurrentPermission.CanAdd || this.CurrentPermission.CanEdit;
            ((BarItem)this.BtnToggleTreeV).Enabled = this.CurrentPermission.CanView;
            if (this._repEdit != null && this._repEdit.Buttons.Count > 0)
                this._repEdit.Buttons[0].Caption = this.CurrentPermission.CanEdit ? "تعديل" : "استعراض";
        }

        /// <summary>
        /// The tree counts as visible only when both split panels are shown, and a missing splitter
        /// counts as hidden.
        /// </summary>
        private bool IsTreePanelVisible() => this.splitContainerControl1 != null && this.splitContainerControl1.PanelVisibility == DevExpress.XtraEditors.SplitPanelVisibility.Both;

        /// <summary>
        /// Saves the splitter position only while both panels are visible. Hiding twice therefore
        /// keeps the last real position and does not overwrite it with the collapsed one. Panel2
        /// stays on screen.
        /// </summary>
        private void HideTreePanel()
        {
            if (this.splitContainerControl1 == null)
                return;
            if (this.splitContainerControl1.PanelVisibility == DevExpress.XtraEditors.SplitPanelVisibility.Both)
                lastSplitterPos = this.splitContainerControl1.SplitterPosition;
            this.splitContainerControl1.PanelVisibility = DevExpress.XtraEditors.SplitPanelVisibility.Panel2;
            this.UpdateToggleTreeCaption(false);
        }

        private void ShowTreePanel()
        {
            if (this.splitContainerControl1 == null)
                return;
            this.splitContainerControl1.PanelVisibility = DevExpress.XtraEditors.SplitPanelVisibility.Both;
            // Restores the saved position, or uses 250 when none has been saved yet (0 or less).
            this.splitContainerControl1.SplitterPosition = lastSplitterPos > 0 ? lastSplitterPos : 250;
            this.UpdateToggleTreeCaption(true);
        }

        private void UpdateToggleTreeCaption(bool visible)
        {
            if (this.BtnToggleTreeV == null)
                return;
            ((BarItem)this.BtnToggleTreeV).Caption = visible ? "إخفاء شجرة الحسابات" : "عرض شجرة الحسابات";
        }

        /// <summary>
        /// Binds the tree only when the grid data is ready. Until then it just sets
        /// _treeNeedsRefresh, so a later call does the binding. An already loaded tree is rebound
        /// only when forced or flagged.
        /// </summary>
        private void RefreshAccountTree(bool force)
        {
            try
            {
                if (this.treeListAccounts == null)
                    return;
                if (this.xAccount == null || this.xAccount.Dt_Get == null || !this._accountGridDataLoaded)
                {
                    this._treeNeedsRefresh = true;
                    return;
                }

                if (this._treeLoaded && !force && !_treeNeedsRefresh)
                    return;

                BindAccountTree();
                this._treeLoaded = true;
                this._treeNeedsRefresh = false;
            }
            catch (Exception ex)
            {
                // Clearing the loaded state and setting the refresh flag on failure makes the next
                // call try to bind again.
                this._treeLoaded = false;
                this._treeNeedsRefresh = true;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "AccountAddEdit.EnsureTreeData", "آلية سابقة", null, "تحميل شجرة الحسابات", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("حدث خطأ أثناء تحميل شجرة الحسابات، الرجاء مراجعة سجل الأخطاء والتنبيهات اليومية.");
            }
        }

        /// <summary>
        /// Always flags the tree for refresh. A hidden tree also drops its data source and is
        /// marked unloaded, so showing it again rebinds it. A visible tree keeps its current data
        /// until RefreshAccountTree runs.
        /// </summary>
        private void InvalidateAccountTree()
        {
            this._treeNeedsRefresh = true;
            if (this.treeListAccounts != null && !this.IsTreePanelVisible())
                this.treeListAccounts.DataSource = null;
            if (!this.IsTreePanelVisible())
                this._treeLoaded = false;
        }

        /// <summary>
        /// Writes a single audit entry with the account's key fields. The operation code selects
        /// the description: "حـ ف" for delete, "حـ ت" for edit, and any other value for add. The
        /// code itself is stored with the entry. Any exception is caught and sent to the once-only
        /// logger.
        /// </summary>
        private void LogAccountChange(string operation, Account m)
        {
            try
            {
                string details = $"AccountID={m.AccountID}; AccountCode={m.AccountCode}; AccountName={m.AccountName}; " +
                    $"MainAccount={(m.IsMainAccount ? "true" : "false")}; CatID={m.AccountCatID}; DMType={m.DMType}; " +
                    $"CreditLimit={m.CreditLimit}; Phone={m.Phone}; Email={m.Email}";
                ClsMain.Instance.LogAction(
                    operation == "حـ ف" ? "حذف حساب محاسبي" : operation == "حـ ت" ? "تعديل حساب محاسبي" : "إضافة حساب محاسبي",
                    details,
                    SystemRecord.RecordLevel.Important,
                    operation,
                    "dbo.account",
                    m.AccountID.ToString());
            }
            catch (Exception ex)
            {
                LogAuditFailureOnce(ex);
            }
        }

        /// <summary>
        /// Writes an Info-level entry saying that an audit record could not be written for
        /// accountId, including the operation and the error text. A failure here also goes to the
        /// once-only logger.
        /// </summary>
        private void LogAccountAction(int accountId, string operation, string error)
        {
            try
            {
                ClsMain.Instance.LogAction(
                    "إضافة حساب محاسبي",
                    string.Format("تعذر كتابة سجل التدقيق للحساب {0}. العملية={1}. الخطأ={2}", accountId, operation, error),
                    SystemRecord.RecordLevel.Info,
                    "تنبيه تدقيق",
                    "dbo.account",
                    accountId.ToString());
            }
            catch (Exception ex)
            {
                LogAuditFailureOnce(ex);
            }
        }

        /// <summary>
        /// _auditLineFailureNoted is static, so only the first audit failure in the process is
        /// logged, as a non-critical warning. Later failures from any instance are dropped
        /// silently.
        /// </summary>
        private static void LogAuditFailureOnce(Exception ex)
        {
            if (_auditLineFailureNoted)
                return;
            _auditLineFailureNoted = true;
            MelroliaErrorHandling.LogNonCritical(
                ex,
                "AccountAddEdit.LogAccountAction",
                MelroliaErrorCategory.Accounting,
                "آلية سابقة",
                null,
                MelroliaErrorSeverity.Warning);
        }

        private void SetupToolTips()
        {
            // Every listed control must exist before this runs, because a null or repeated
            // dictionary key throws.
            Dictionary<Control, (string, string)> dictionary = new Dictionary<Control, (string, string)>() { { (Control) this.TxtAccountCode, ("رقـم الحسـاب", "يتم تحديد أرقـام الحسابات الفرعيه (+) الجديدة ويحفظها البرنامج بشكل ارقام (1,1,...) وترتيب تلقائي ويمكن تغيير الترتيب كما تحب، أمـا الحسابات الأساسية (++) فهي أرقـام يتم التحكم بها من قبل إدارة البرنامج وعند تحديد رقم لحساب ما هو أصلاً مستخدم، فسيعطي المطور رقم حساب آخر ويحفظه، أما كل الحسابات التي يقوم المستخدم باضافتها فهي حسابات فرعية ( + )") }, { (Control) this.TxtAccountName, ("اسم الحساب", "ادخل اسم منطقي وبسيط قدر المستطاع حتى يسهل على المستخدمين في البرنامج معرفة الحساب") }, { (Control) this.LookUpParent, ("الحساب النات", "عليك اختيار حساب النات للحساب المضاف حتى يربط الحساب الحالي بالحساب النات، اذا كانت في قيم ستحتاج الى اضافتها كحساب فرعي للحساب الأساسي") }, { (Control) this.CmbAccountType, ("نوع الحساب", "نوع الحساب هو عبارة عن توصيف للحساب من حيث (مشترك مع اي شيء), او (ممول ل اي شيء) فهو يوضح لنا الاستخدام العام للحسابات المضافة") }, { (Control) this.CmbAccountCat, ("فئة الحساب", "تحدد فئة الحساب طبيعة وسند الحساب من حيث (مديني, دائني, سيولة, بنك, مستفيد, مورد) وكل فئة لها سندها الخاص الافتراضي في الحساب. لا تشمل سند تسجيل المصروفات أو الإيرادات") }, { (Control) this.TxtNotes, ("الملاحظات", "أي معلومات ترغب في الاحتفاظ بها عن الحساب، في الأغلب لن تحتاجها") }, { (Control) this.RdMain, ("حساب رئيسي", "عليك تحديد ما اذا كان الحساب حساباً رئيسياً (+) أو حساب فرعي (-) في شجرة الحسابات، وعند حفظ الحساب من المهم التأكد مما اذا كان الحساب تم اضافته بشكل صحيح") }, { (Control) this.RdSub, ("حساب فرعي", "عليك تحديد ما اذا كان الحساب حساباً رئيسياً (+) أو حساب فرعي (-) في شجرة الحسابات، وعند حفظ الحساب من المهم التأكد مما اذا كان الحساب تم اضافته بشكل صحيح") }, { (Control) this.TxtEmail, ("عنوان البريد الاكتروني", MessageTexts.ach()) }, { (Control) this.TxtPhone, ("الهاتف", MessageTexts.ach()) }, { (Control) this.TxtAddress, ("العنوان", MessageTexts.ach()) }, { (Control) this.TxtCreditLimit, ("الحد الائتماني", MessageTexts.ach()) }, { (Control) this.TxtContactPerson, ("شخص التواصل", MessageTexts.ach()) }, { (Control) this.ChkIsDefault, ("حساب افتراضي", "تفعيل الحساب كحساب افتراضي للعميل أو المورد المرتبط بالحساب") } };
            foreach (KeyValuePair<Control, (string, string)> keyValuePair in dictionary)
            {
                // DevExpress editors get a SuperToolTip with a title. All other controls fall back
                // to a WinForms balloon tooltip.
                if (keyValuePair.Key is BaseEdit edit)
                    this.SetRichToolTip(edit, keyValuePair.Value.Item1, keyValuePair.Value.Item2);
                else
                    this.SetSimpleToolTip(keyValuePair.Key, keyValuePair.Value.Item1, keyValuePair.Value.Item2);
            }
        }

        /// <summary>
        /// Builds a two-item tip with a centred bold title and body text. It gives each control its
        /// own ToolTipController with a beak and the SuperTip type.
        /// </summary>
        private void SetRichToolTip(BaseEdit control, string title, string text)
        {
            SuperToolTip superToolTip = new SuperToolTip();
            ToolTipTitleItem toolTipTitleItem = new ToolTipTitleItem() { Text = title };
            toolTipTitleItem.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            toolTipTitleItem.Appearance.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            ToolTipItem toolTipItem = new ToolTipItem() { Text = text };
            superToolTip.Items.Add((BaseToolTipItem)toolTipTitleItem);
            superToolTip.Items.Add((BaseToolTipItem)toolTipItem);
            ((BaseControl)control).SuperTip = superToolTip;
            ((BaseControl)control).ToolTipController = new ToolTipController()
            {
                ShowBeak = true,
                ToolTipType = ToolTipType.SuperTip
            };
        }

        private void SetSimpleToolTip(Control control, string title, string text)
        {
            // A new ToolTip component is created for each control. ShowAlways lets it appear even
            // when the form is not active.
            new System.Windows.Forms.ToolTip() { ToolTipTitle = title, IsBalloon = true, ShowAlways = true }.SetToolTip(control, text);
        }

        /// <summary>
        /// Works only when the main view is a GridView and otherwise returns without changes. It
        /// removes all existing columns, rebuilds the data columns and adds an edit-button column.
        /// Only that button column can be edited.
        /// </summary>
        private void ConfigureAccountGrid()
        {
            if (!(this.gridControl.MainView is DevExpress.XtraGrid.Views.Grid.GridView mainView))
                return;
            mainView.ColumnPanelRowHeight = 26;
            mainView.RowHeight = 26;
            ((CollectionBase)((DevExpress.XtraGrid.Views.Base.ColumnView)mainView).Columns).Clear();
            // Created ahead of the array but placed at visible index 3, between the parent-name
            // column and the balance column.
            DevExpress.XtraGrid.Columns.GridColumn gridColumn2 = new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountNameHD", Caption = "الفئة الرئيسية", Visible = true, VisibleIndex = 3, Width = 110 };
            mainView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
            {
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "MTMfK_getMTMAccID", Caption = "رقم", Visible = false },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountCode", Caption = "رقم الحساب", Visible = true, VisibleIndex = 0, Width = 130 },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountName", Caption = "اسم الحساب", Visible = true, VisibleIndex = 1, Width = 260 },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "wAccountCatName", Caption = "الحساب النات", Visible = true, VisibleIndex = 2, Width = 230 },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountType", Caption = "نوع الحساب", Visible = false },
                gridColumn2,
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountBalance", Caption = "الرصـيد", Visible = true, VisibleIndex = 4, Width = 95 },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountCatName", Caption = "فئة الحساب", Visible = false },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "AccountCatID", Caption = "معرف الفئة", Visible = false },
                new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "Notes", Caption = "الملاحظات", Visible = false }
            });
            // The hidden text editor makes the cell show only the button.
            this._repEdit = new DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit() { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor };
            ((CollectionBase)this._repEdit.Buttons).Clear();
            DevExpress.XtraEditors.Controls.EditorButtonCollection buttons = this._repEdit.Buttons;
            DevExpress.XtraEditors.Controls.EditorButton editorButton = new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph)
            {
                Caption = this.CurrentPermission?.CanEdit == true ? "تعديل" : "استعراض",
                Kind = DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph
            };
            editorButton.ImageOptions.Image = (System.Drawing.Image)global::App.ImageResources.icons8_edit_row_16;
            buttons.Add(editorButton);
            this._repEdit.ButtonClick -= new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.OnEditButtonPressed);
            this._repEdit.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.OnEditButtonPressed);
            DevExpress.XtraGrid.Columns.GridColumn gridColumn3 = new DevExpress.XtraGrid.Columns.GridColumn() { FieldName = "BtnColumn", Caption = "اختيار", ColumnEdit = (DevExpress.XtraEditors.Repository.RepositoryItem)this._repEdit, Visible = true, VisibleIndex = 5, Width = 90 };
            mainView.Columns.Add(gridColumn3);
            ((DevExpress.XtraEditors.Container.EditorContainer)this.gridControl).RepositoryItems.Add((DevExpress.XtraEditors.Repository.RepositoryItem)this._repEdit);
            // Columns are matched by caption, so the button column stays editable only while its
            // caption is exactly "اختيار". Every other column is made read-only.
            foreach (DevExpress.XtraGrid.Columns.GridColumn column in (CollectionBase)((DevExpress.XtraGrid.Views.Base.ColumnView)mainView).Columns)
            {
                if (column.Caption != "اختيار")
                {
                    column.OptionsColumn.AllowEdit = false;
                    column.OptionsColumn.ReadOnly = true;
                }
            }
            // A second button editor whose single button is disabled. It is registered with the
            // grid's repository alongside _repEdit.
            this._repEditDisabled = new DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit()
            {
                TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor
            };
            ((CollectionBase)this._repEditDisabled.Buttons).Clear();
            this._repEditDisabled.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph)
            {
                Caption = "الفئة الرئيسية",
                Kind = DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph,
                Enabled = false
            });
            ((DevExpress.XtraEditors.Container.EditorContainer)this.gridControl).RepositoryItems.Add((DevExpress.XtraEditors.Repository.RepositoryItem)this._repEditDisabled);
            mainView.OptionsView.ShowGroupPanel = false;
            mainView.OptionsView.RowAutoHeight = true;
            mainView.OptionsView.ShowAutoFilterRow = true;
            mainView.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            mainView.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
        }
        #endregion
    }
}
