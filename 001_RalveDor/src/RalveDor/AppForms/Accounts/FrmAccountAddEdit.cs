/*
 * Adds and edits chart-of-accounts entries. One Account instance, xAccount, holds the record; the
 * editors are copied into it and read back from it. LoadAccountGrid reloads the accounts table,
 * adds display columns and binds the grid. It then refreshes the tree and rebuilds the parent and
 * category lookups, and each lookup keeps the user's current choice if it still exists after the
 * reload. The main/sub radio buttons and the parent lookup set IsMainAccount and ParentAccountID,
 * after which Get_AccCode produces the account code. While the form writes to its own editors,
 * _fillingForm is raised so the change handlers return early instead of regenerating codes or
 * showing alerts.
 */
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout.Utils;
using App;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList.Nodes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Accounts
{
    public partial class FrmAccountAddEdit : FrmTmp
    {
        private bool _parentCashCategoryAlertShown;
        private int _pendingDeleteId = 0;
        private bool _systemMetadataCheckErrorReported;
        private bool _parentMetadataReadErrorReported;
        private static bool _auditLineFailureNoted;
        private const string DeveloperUnlockPurpose = "فتح تعديل الحسابات النظامية (التقاط لوحة المفاتيح)";
        private bool _accountUxInjected;
        private RepositoryItemButtonEdit _repEditDisabled;
        private bool _systemEditUnlockActive;
        private bool _unlockCaptureArmed;
        private readonly RalveDor.Classes.ClsMain xClsMain;

        #region Service
        private readonly Account xAccount;
        private readonly AccountCategory xAccountCategory;
        private readonly RalveDor.Classes.AccountSaveValidationService _accountValidation;


        private readonly DevExpress.XtraBars.Alerter.AlertControl alertControl;
        #endregion

        private RalveDor.Permission.PermissionRecord _pr;
        RepositoryItemButtonEdit _repEdit;
        #region Parameters
        private bool _pendingViewOnly = false;
        private bool viewOnly;
        private bool _showEditorAfterEditClick;
        #endregion
        #region Constants
        private const int CUSTOMER_CAT_ID = 10;
        private const int EMPLOYEE_CAT_ID = 11;
        private const int SUPPLIER_CAT_ID = 15;
        #endregion
        #region Public
        private bool _initializingLookups = false;
        /// <summary>
        /// Raised while the form writes to its own editors, for example in ClearForm. While it is
        /// set, OnMainAccountChecked, OnSubAccountChecked and OnParentAccountChanged return at
        /// once, so those writes don't regenerate the account code or warn about a missing parent.
        /// </summary>
        private bool _fillingForm = false;
        private readonly ItemEditor.AccountCurrencyService _accountCurrencyPolicyService = new ItemEditor.AccountCurrencyService();
        private bool _loadingCurrencyPolicyUi;
        /// <summary>
        /// When false, ToggleOptionalFieldsClick always hides the optional fields instead of
        /// toggling them.
        /// </summary>
        private bool _optionalFieldsRequired;
        private bool _treeLoaded;
        /// <summary>
        /// Set to true only after LoadAccountGrid has bound the reloaded table to the grid.
        /// </summary>
        private bool _accountGridDataLoaded;
        #endregion

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl gridControl;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView2;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        private DevExpress.XtraEditors.TextEdit TxtAccountName;
        private DevExpress.XtraLayout.LayoutControlItem LycAccountName;
        private DevExpress.XtraEditors.TextEdit TxtNotes;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemNatureUnlock;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private System.ComponentModel.BackgroundWorker BgwSave;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private System.ComponentModel.BackgroundWorker BgwEdit;
        private DevExpress.XtraBars.BarButtonItem barButtonItem1;
        private DevExpress.XtraBars.BarButtonItem barButtonItem2;
        private DevExpress.XtraBars.BarButtonItem BtnNw;
        private DevExpress.XtraBars.BarButtonItem BtnFakeSave;
        private System.ComponentModel.BackgroundWorker BgwDelete;
        private DevExpress.XtraEditors.LookUpEdit LookUpParent;
        private DevExpress.XtraEditors.ComboBoxEdit CmbAccountType;
        private DevExpress.XtraEditors.TextEdit TxtAccountCode;
        private DevExpress.XtraEditors.LookUpEdit CmbAccountCat;
        private System.Windows.Forms.RadioButton RdSub;
        private System.Windows.Forms.RadioButton RdMain;
        private DevExpress.XtraLayout.LayoutControlItem LycFeldsAddition;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem20;
        private DevExpress.XtraEditors.SimpleButton btnToggleOptionalFields;
        private DevExpress.XtraEditors.PanelControl panelCurrencyPolicyHost;
        private DevExpress.XtraEditors.GroupControl grpCurrencyPolicy;
        private DevExpress.XtraLayout.LayoutControl lcCurrencyPolicy;
        private DevExpress.XtraLayout.LayoutControlGroup lgCurrencyPolicyRoot;
        private DevExpress.XtraEditors.ComboBoxEdit cmbCurrencyPolicy;
        private DevExpress.XtraEditors.LookUpEdit lkpDefaultCurrency;
        private DevExpress.XtraEditors.CheckEdit chkIsMonetary;
        private DevExpress.XtraEditors.CheckEdit chkAllowRevaluation;
        private DevExpress.XtraLayout.LayoutControlItem lciCurrencyPolicyType;
        private DevExpress.XtraLayout.LayoutControlItem lciDefaultCurrency;
        private DevExpress.XtraLayout.LayoutControlItem lciIsMonetary;
        private DevExpress.XtraLayout.LayoutControlItem lciAllowRevaluation;
        private DevExpress.XtraLayout.EmptySpaceItem emptyCurrencyPolicySpace;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControl layoutControl2;
        private DevExpress.XtraEditors.TextEdit TxtEmail;
        private DevExpress.XtraEditors.TextEdit TxtAddress;
        private DevExpress.XtraEditors.TextEdit TxtPhone;
        private DevExpress.XtraEditors.SpinEdit TxtCreditLimit;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraEditors.CheckButton ChkIsDefault;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem16;
        private DevExpress.XtraEditors.TextEdit TxtContactPerson;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem17;
        private System.Windows.Forms.RadioButton RdDaen;
        private System.Windows.Forms.RadioButton RdMaden;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label _lblInheritedAccountSummary;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem19;
        private DevExpress.XtraLayout.LayoutControlItem LycAccountName1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        public DevExpress.XtraEditors.PanelControl panelOptionalFields;
        public DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        public DevExpress.XtraTreeList.TreeList treeListAccounts;
        public DevExpress.XtraEditors.SplitContainerControl splitContainerControl1;
        private DevExpress.XtraEditors.LookUpEdit LkpDefaultPriceTier;
        private DevExpress.XtraLayout.LayoutControlItem LycDefaultPriceTie;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;

        /// <summary>
        /// Puts xAccount back to new-record defaults: id 0, empty code, name and type, null parent
        /// and contact fields, price tier 1, no monetary or revaluation flags, and direction مدين.
        /// ClearForm checks RdMaden by default, which matches that direction. It is called only in
        /// new mode, so an account being edited keeps its loaded values.
        /// </summary>
        private void ResetAccountFields()
        {
            xAccount.AccountID = 0;
            xAccount.AccountCode = string.Empty;
            xAccount.AccountName = string.Empty;
            xAccount.ParentAccountID = null;
            xAccount.AccLevel = 0;
            xAccount.AccountType = string.Empty;
            xAccount.AccountCatID = 0;
            xAccount.IsMainAccount = false;
            xAccount.Notes = null;
            xAccount.Email = null;
            xAccount.Phone = null;
            xAccount.Address = null;
            xAccount.CreditLimit = null;
            xAccount.ContactPerson = null;
            xAccount.IsDefault = false;
            xAccount.DefaultPriceTier = 1;
            xAccount.CurrencyPolicy = Localization2.UiStrings.Icr();
            xAccount.DefaultCurrencyID = null;
            xAccount.IsMonetary = false;
            xAccount.AllowRevaluation = false;
            xAccount.DMType = Account.AccountDirection.مدين;
        }
        /// <summary>
        /// Blanks every editor, then resets the currency-policy area, the inherited summary, the
        /// optional fields and edit visibility. The earlier value of _fillingForm is saved and put
        /// back in finally, so a call made while another fill is running doesn't clear the flag too
        /// early. An exception also can't leave the flag stuck on.
        /// </summary>
        private void ClearForm()
        {
            bool prev = _fillingForm;
            _fillingForm = true;
            try
            {
                // Only a new record resets the model. In edit mode the editors are emptied but
                // xAccount still holds the loaded account.
                if (AppSettings2.Default.IsNew)
                    ResetAccountFields();
                TxtAccountCode.Text = Localization2.UiStrings.EmptyValueText();
                TxtAccountName.Text = Localization2.UiStrings.EmptyValueText();
                LookUpParent.EditValue = null;
                CmbAccountType.EditValue = null;
                CmbAccountCat.EditValue = null;
                TxtNotes.Text = Localization2.UiStrings.EmptyValueText();
                RdMain.Checked = false;
                // Sub is the default choice. Because _fillingForm is set, OnSubAccountChecked
                // returns here without its missing-parent alert.
                RdSub.Checked = true;
                TxtEmail.Text = Localization2.UiStrings.EmptyValueText();
                TxtPhone.Text = Localization2.UiStrings.EmptyValueText();
                TxtAddress.Text = Localization2.UiStrings.EmptyValueText();
                TxtCreditLimit.Text = Localization2.UiStrings.EmptyValueText();
                TxtContactPerson.Text = Localization2.UiStrings.EmptyValueText();
                ChkIsDefault.Checked = false;
                RdMaden.Checked = true;
                RdDaen.Checked = false;
                ResetCurrencyPolicyUi();
                RefreshInheritedSummary(null, null, null, null, true);
                SetOptionalFieldsVisibility(false, false);
                ApplyEditVisibility();
            }
            finally
            {
                _fillingForm = prev;
            }
        }
        /// <summary>
        /// Calls Data_Get to reload the accounts table, then fills four string display columns on
        /// every row. The Contains checks matter because Dt_Get can be the same table on each
        /// reload, and adding an existing column again would throw.
        /// </summary>
        private void LoadAccountGrid()
        {
            try
            {
                xAccount.Data_Get();
                if (!xAccount.Dt_Get.Columns.Contains(Localization2.UiStrings.CPS()))
                    xAccount.Dt_Get.Columns.Add(Localization2.UiStrings.CPS(), typeof(string));
                if (!xAccount.Dt_Get.Columns.Contains(Messages.MessageTexts.aBr()))
                    xAccount.Dt_Get.Columns.Add(Messages.MessageTexts.aBr(), typeof(string));
                if (!xAccount.Dt_Get.Columns.Contains(Messages.MessageTexts.aBS()))
                    xAccount.Dt_Get.Columns.Add(Messages.MessageTexts.aBS(), typeof(string));
                if (!xAccount.Dt_Get.Columns.Contains(Messages.MessageTexts.aBs()))
                    xAccount.Dt_Get.Columns.Add(Messages.MessageTexts.aBs(), typeof(string));
                var dirLabels = new Dictionary<string, string>
                {
                    { Localization2.UiStrings.aXV(), Localization2.UiStrings.FU() },
                    { Localization2.UiStrings.bat(), Localization2.UiStrings.bQg() },
                    { Localization2.UiStrings.baT(), Localization2.UiStrings.dg() },
                    { Localization2.UiStrings.BVp(), Localization2.UiStrings.dpu() },
                    { Localization2.UiStrings.baU(), Localization2.UiStrings.dnD() }
                };
                // The id-to-name map is built once per load, so finding each row's parent name is
                // one dictionary lookup instead of a scan of the table. With 500 rows that is one
                // pass to build the map plus 500 lookups.
                var parentNameById = BuildParentNameMap(xAccount.Dt_Get);
                foreach (DataRow row in xAccount.Dt_Get.Rows)
                {
                    var raw = row[Localization2.UiStrings.eZ()].ToString();
                    row[Messages.MessageTexts.aBr()] = dirLabels.ContainsKey(raw) ? dirLabels[raw] : raw;
                    // Three outcomes: a null value shows FR text, a value of exactly 1 shows bfj
                    // text, and any other number shows bfJ text.
                    row[Messages.MessageTexts.aBS()] = row[Localization2.UiStrings.bbt()] != DBNull.Value
                        ? Convert.ToInt32(row[Localization2.UiStrings.bbt()]) == 1 ? Localization2.UiStrings.bfj() : Localization2.UiStrings.bfJ()
                        : Localization2.UiStrings.FR();
                    // Same three-way mapping as above for the CPs column, with 1 shown as bfe text
                    // and any other number as bfd text.
                    if (row[Localization2.UiStrings.CPs()] != DBNull.Value)
                    {
                        var rt = Convert.ToInt32(row[Localization2.UiStrings.CPs()]);
                        row[Messages.MessageTexts.aBs()] = rt == 1 ? Localization2.UiStrings.bfe() : Localization2.UiStrings.bfd();
                    }
                    else
                        row[Messages.MessageTexts.aBs()] = Localization2.UiStrings.FR();
                    row[Localization2.UiStrings.CPS()] = ResolveParentName(row, parentNameById);
                }
                // The grid is bound before the tree is invalidated. The tree is rebuilt at once
                // only when its panel is visible; otherwise it is only invalidated here.
                gridControl.DataSource = xAccount.Dt_Get;
                _accountGridDataLoaded = true;
                InvalidateAccountTree();
                if (IsTreePanelVisible())
                    RefreshAccountTree(true);
                // Both lookups are reloaded after every grid load, so an account added since the
                // last load can be picked as a parent.
                LoadParentLookup();
                LoadCategoryLookup();
            }
            catch (Exception ex)
            {
                // The error is logged under the Accounting category with Error severity, then
                // shown to the user as an alert. Nothing is rethrown, so callers go on without
                // knowing the load failed.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, Messages.MessageTexts.aBT(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.aBt(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.aBU());
            }
        }

        /// <summary>بناء خريطة <c>AccountID → اسم الحساب</c>.</summary>
        private static Dictionary<int, string> BuildParentNameMap(DataTable dt)
        {
            var map = new Dictionary<int, string>();
            // Returns an empty map for a null table or one missing the id or name column.
            // ResolveParentName then gives an empty string for every row.
            if (dt == null || !dt.Columns.Contains(Localization2.UiStrings.ey()) || !dt.Columns.Contains(Localization2.UiStrings.aa()))
                return map;
            foreach (DataRow r in dt.Rows)
            {
                // Rows with no id are skipped. If two rows share an id, the indexer assignment
                // keeps the later row's name.
                if (r[Localization2.UiStrings.ey()] == DBNull.Value)
                    continue;
                int id = Convert.ToInt32(r[Localization2.UiStrings.ey()]);
                // The stored name is never null, so ResolveParentName can return it directly.
                map[id] = Convert.ToString(r[Localization2.UiStrings.aa()]) ?? string.Empty;
            }
            return map;
        }

        private static string ResolveParentName(DataRow row, Dictionary<int, string> parentNameById)
        {
            // An empty string is returned both when the row has no parent id and when that id is
            // not in the map. For example, parent 7 gives an empty name if no loaded row has id 7.
            if (row[Localization2.UiStrings.CPR()] == DBNull.Value)
                return string.Empty;
            if (!parentNameById.TryGetValue(Convert.ToInt32(row[Localization2.UiStrings.CPR()]), out var name))
                return string.Empty;
            return name;
        }
        private void LoadParentLookup()
        {
            try
            {
                // Reads the current choice before the data source is replaced, so it can be put
                // back after the reload.
                var oldValue = LookUpParent.EditValue;

                int currentParentId = 0;
                // A null, DBNull or non-numeric value leaves currentParentId at 0. Then no id is
                // passed to the clause below.
                if (oldValue != null && oldValue != DBNull.Value)
                    int.TryParse(Convert.ToString(oldValue), out currentParentId);

                // Passes the current parent id, or an empty array when there is none, as the ids
                // the visibility clause is built to keep.
                var visWhere = RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.SqlVisibilityClauseKeeping(
                    Localization2.UiStrings.bFP(),
                    currentParentId > 0 ? new[] { currentParentId } : Array.Empty<int>());

                // The query is built by joining fixed text pieces around the visibility clause,
                // and it runs with a null parameter collection.
                string prmGet = Messages.MessageTexts.aBu() + visWhere + Messages.MessageTexts.aBV();

                var dt = new System.Data.DataTable();
                xAccount.xClsDb.GetData(prmGet, null, dt);
                LookUpParent.Properties.DataSource = dt;
                LookUpParent.Properties.DisplayMember = Localization2.UiStrings.aa();
                LookUpParent.Properties.ValueMember = Localization2.UiStrings.ey();
                // Columns are cleared and rebuilt on every load, so the captions and hidden
                // columns set below always match the new table.
                LookUpParent.Properties.Columns.Clear();
                LookUpParent.Properties.PopulateColumns();
                if (LookUpParent.Properties.Columns[Localization2.UiStrings.ey()] != null)
                    LookUpParent.Properties.Columns[Localization2.UiStrings.ey()].Visible = false;
                if (LookUpParent.Properties.Columns[Localization2.UiStrings.z()] != null)
                    LookUpParent.Properties.Columns[Localization2.UiStrings.z()].Caption = Localization2.UiStrings.DAs();
                if (LookUpParent.Properties.Columns[Localization2.UiStrings.aa()] != null)
                    LookUpParent.Properties.Columns[Localization2.UiStrings.aa()].Caption = Localization2.UiStrings.aB();
                // Four more columns are hidden, and each one only if the new table has it.
                foreach (var hide in new[] { Localization2.UiStrings.eZ(), Localization2.UiStrings.CPv(), Localization2.UiStrings.DAt(), Localization2.UiStrings.CPs() })
                {
                    if (LookUpParent.Properties.Columns[hide] != null)
                        LookUpParent.Properties.Columns[hide].Visible = false;
                }
                // Compares ids as strings, so a boxed int in EditValue still matches a column
                // value of another numeric type. If the old parent is missing from the new list,
                // the choice is cleared rather than left pointing at a missing row.
                if (oldValue != null && dt.AsEnumerable().Any(x => x[Localization2.UiStrings.ey()].ToString() == oldValue.ToString()))
                {
                    LookUpParent.EditValue = oldValue;
                }
                else
                {
                    LookUpParent.EditValue = null;
                }
                // PopulateForm(false) runs after each reload, and its bool result is ignored here.
                PopulateForm(false);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, Messages.MessageTexts.aBv(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.aBW(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.aBw());
            }
        }
        private void LoadCategoryLookup()
        {
            try
            {
                var oldValue = CmbAccountCat.EditValue;
                // Data_Get_Lkp fills Dt_Get_Lkp, which then becomes the data source.
                xAccountCategory.Data_Get_Lkp();
                CmbAccountCat.Properties.DataSource = xAccountCategory.Dt_Get_Lkp;
                CmbAccountCat.Properties.DisplayMember = Localization2.UiStrings.DAt();
                CmbAccountCat.Properties.ValueMember = Localization2.UiStrings.CPv();
                // Unlike the parent lookup, columns are created only when none exist yet. Later
                // reloads keep the columns already present and only reapply the captions and
                // hidden flags below.
                if (CmbAccountCat.Properties.Columns.Count == 0)
                    CmbAccountCat.Properties.PopulateColumns();
                if (CmbAccountCat.Properties.Columns[Localization2.UiStrings.DSf()] != null)
                    CmbAccountCat.Properties.Columns[Localization2.UiStrings.DSf()].Caption = Localization2.UiStrings.dti();
                if (CmbAccountCat.Properties.Columns[Localization2.UiStrings.DAt()] != null)
                    CmbAccountCat.Properties.Columns[Localization2.UiStrings.DAt()].Caption = Localization2.UiStrings.dtJ();
                if (CmbAccountCat.Properties.Columns[Localization2.UiStrings.CPv()] != null)
                    CmbAccountCat.Properties.Columns[Localization2.UiStrings.CPv()].Visible = false;
                if (CmbAccountCat.Properties.Columns[Localization2.UiStrings.CWV()] != null)
                    CmbAccountCat.Properties.Columns[Localization2.UiStrings.CWV()].Visible = false;
                if (CmbAccountCat.Properties.Columns[Localization2.UiStrings.dhy()] != null)
                    CmbAccountCat.Properties.Columns[Localization2.UiStrings.dhy()].Visible = false;
                // The old category is restored only if its id is still in the reloaded table;
                // otherwise the choice is cleared. The string compare works the same way as in
                // LoadParentLookup.
                if (oldValue != null && xAccountCategory.Dt_Get_Lkp.AsEnumerable().Any(x => x[Localization2.UiStrings.CPv()].ToString() == oldValue.ToString()))
                {
                    CmbAccountCat.EditValue = oldValue;
                }
                else
                {
                    CmbAccountCat.EditValue = null;
                }
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, Messages.MessageTexts.aBX(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.aBx(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.aBY());
            }
        }
        private void UpdateOptionalFieldsButton(bool x)
        {
            // Returns quietly when the button field is null.
            if (btnToggleOptionalFields == null)
                return;
            btnToggleOptionalFields.Text = x ? Messages.MessageTexts.aBZ() : Messages.MessageTexts.aBy();
        }
        private void ToggleOptionalFieldsClick(object x, EventArgs y)
        {
            // If optional fields aren't required, any click hides them and resets the button.
            if (!_optionalFieldsRequired)
            {
                SetOptionalFieldsVisibility(false, false);
                return;
            }
            // Flips the current state: a layout item that is always visible gets hidden, and any
            // other visibility state gets shown.
            bool isVisible = (LycFeldsAddition.Visibility != LayoutVisibility.Always);
            SetOptionalFieldsVisibility(true, isVisible);
        }
        private void ClearParentOnBackspace(object x, KeyEventArgs y)
        {
            // Backspace clears the parent choice instead of editing text. Setting Handled stops
            // the editor from also handling the key.
            if (y.KeyCode == Keys.Back)
            {
                LookUpParent.EditValue = null;
                y.Handled = true;
            }
        }
        private void ShowInfoDialog()
        {
            // A modal right-to-left dialog with a fixed minimum size and no minimize or maximize
            // buttons. It is owned by this form through ShowDialog(this).
            var form = new XtraForm
            {
                StartPosition = FormStartPosition.CenterParent,
                Text = Messages.MessageTexts.aBz(),
                MinimumSize = new Size(720, 560),
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true
            };
            var tabControl = new XtraTabControl
            {
                Dock = DockStyle.Fill
            };
            tabControl.TabPages.Add(CreateInfoTab(Localization2.UiStrings.eac(), Messages.MessageTexts.abA()));
            tabControl.TabPages.Add(CreateInfoTab(Messages.MessageTexts.aba(), Messages.MessageTexts.abB()));
            tabControl.TabPages.Add(CreateInfoTab(Messages.MessageTexts.abb(), Messages.MessageTexts.abC()));
            tabControl.TabPages.Add(CreateInfoTab(Messages.MessageTexts.abc(), Messages.MessageTexts.abD()));
            tabControl.TabPages.Add(CreateInfoTab(Localization2.UiStrings.KbI(), Messages.MessageTexts.abd()));
            tabControl.TabPages.Add(CreateInfoTab(Messages.MessageTexts.abE(), Messages.MessageTexts.abe()));
            var btn = new SimpleButton
            {
                Text = Messages.MessageTexts.abF(),
                Dock = DockStyle.Bottom,
                Height = 40
            };
            btn.Click += OnCloseClick;
            // The tab control is added before the button. WinForms docks the control added last
            // first, so the bottom button takes its 40 pixels and the Fill tab control gets the
            // remaining space.
            form.Controls.Add(tabControl);
            form.Controls.Add(btn);
            form.ShowDialog(this);
        }
        /// <summary>
        /// Attaches hints to seven controls. Any exception is swallowed, so a failing control only
        /// stops the hints after it from being set, and the caller is never interrupted.
        /// </summary>
        private void SetControlHints()
        {
            try
            {
                ShowControlHint(RdMain, Localization2.UiStrings.DCk(), Messages.MessageTexts.abf());
                ShowControlHint(LookUpParent, Localization2.UiStrings.IFb(), Messages.MessageTexts.abG());
                ShowControlHint(groupBox1, Messages.MessageTexts.abg(), Messages.MessageTexts.abH());
                ShowControlHint(TxtAccountCode, Localization2.UiStrings.DCK(), Messages.MessageTexts.abh());
                ShowControlHint(TxtAccountName, Localization2.UiStrings.aB(), Messages.MessageTexts.abI());
                ShowControlHint(gridControl, Messages.MessageTexts.abi(), Messages.MessageTexts.abJ());
                ShowControlHint(treeListAccounts, Messages.MessageTexts.abj(), Messages.MessageTexts.abK());
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception)
            {
            }
        }
        private DevExpress.XtraTab.XtraTabPage CreateInfoTab(string x, string y)
        {
            // Each tab holds a single read-only memo. The text is trimmed, there is a vertical
            // scrollbar, and the font is 10 pt using the face name from IK.
            var p = new XtraTabPage { Text = x };
            var m = new MemoEdit
            {
                Dock = DockStyle.Fill,
                Text = y.Trim(),
                ReadOnly = true
            };
            // Read-only is set on both the control and its Properties.
            m.Properties.ReadOnly = true;
            m.Properties.ScrollBars = ScrollBars.Vertical;
            m.Properties.Appearance.Font = new Font(Localization2.UiStrings.IK(), 10f);
            p.Controls.Add(m);
            return p;
        }
        private void OnMainAccountChecked(object x, EventArgs y)
        {
            // Returns early when the editors are read-only or during a programmatic fill.
            if (IsEditorsReadOnly || _fillingForm)
                return;
            // The CheckedChanged event fires both when the button is checked and when it is
            // unchecked. Only the checking call goes on.
            if (!RdMain.Checked)
                return;
            // A main account can still have a parent. A value of "12" keeps parent 12, while an
            // empty, non-numeric or non-positive value sets the parent to null. Both branches mark
            // the account as main before the code is generated.
            if (int.TryParse(LookUpParent.EditValue?.ToString(), out int parentId) && parentId > 0)
            {
                xAccount.IsMainAccount = true;
                xAccount.ParentAccountID = parentId;
            }
            else
            {
                xAccount.IsMainAccount = true;
                xAccount.ParentAccountID = null;
            }
            // Get_AccCode works out the code from the IsMainAccount and ParentAccountID values
            // just set, and the result is copied to the code box.
            xAccount.Get_AccCode();
            TxtAccountCode.Text = xAccount.AccountCode;
        }
        private void OnSubAccountChecked(object x, EventArgs y)
        {
            if (IsEditorsReadOnly || _fillingForm)
                return;
            if (!RdSub.Checked)
                return;
            // A sub account needs a parent. Without one, the user gets an alert and the code box
            // is blanked instead of a code being generated.
            var parentId = GetParentAccountId();
            if (parentId.HasValue)
            {
                xAccount.IsMainAccount = false;
                xAccount.ParentAccountID = parentId;
                xAccount.Get_AccCode();
                TxtAccountCode.Text = xAccount.AccountCode;
            }
            else
            {
                xClsMain.ShowValidationAlert(Messages.MessageTexts.abk());
                TxtAccountCode.Text = Localization2.UiStrings.EmptyValueText();
            }
        }
        private void OnParentAccountChanged(object x, EventArgs y)
        {
            if (IsEditorsReadOnly || _fillingForm)
                return;
            // For a locked system account, only the category is synced from the new parent.
            // Otherwise PopulateForm(true) reloads the parent-derived fields.
            if (IsSystemAccountLocked())
                SyncCategoryFromParent();
            else
                PopulateForm(true);
        }
        /// <summary>
        /// Checks and prepares a new account before saving; in edit mode it returns true at once. x
        /// decides whether failures show an alert and move focus, so passing false makes it a
        /// silent check. It returns false for a sub account with no positive parent, a parent that
        /// PopulateForm(false) rejects, an empty generated code, or any exception.
        /// </summary>
        private bool ValidateAccountForSave(bool x)
        {
            if (!AppSettings2.Default.IsNew)
                return true;
            try
            {
                if (AppSettings2.Default.IsNew)
                    xAccount.AccountID = 0;
                // The main/sub flag and the parent are taken from the editors, not from earlier
                // model state.
                xAccount.IsMainAccount = RdMain != null && RdMain.Checked;
                xAccount.ParentAccountID = GetParentAccountId();
                if (!xAccount.IsMainAccount && (!xAccount.ParentAccountID.HasValue || xAccount.ParentAccountID.Value <= 0))
                {
                    if (x)
                    {
                        xClsMain.ShowValidationAlert(Messages.MessageTexts.abL());
                        LookUpParent.Focus();
                    }
                    return false;
                }
                if (xAccount.ParentAccountID.HasValue && xAccount.ParentAccountID.Value > 0)
                {
                    // Any positive parent must pass PopulateForm(false). This covers main accounts
                    // too, because the check looks only at the parent id.
                    if (!PopulateForm(false))
                    {
                        if (x)
                        {
                            xClsMain.ShowValidationAlert(Messages.MessageTexts.abl());
                            LookUpParent.Focus();
                        }
                        return false;
                    }
                    // The flag and parent are read from the editors again after PopulateForm, so
                    // the account matches whatever the editors hold once it returns.
                    xAccount.IsMainAccount = RdMain != null && RdMain.Checked;
                    xAccount.ParentAccountID = GetParentAccountId();
                }
                // The code is generated again just before the save. A null result shows as an
                // empty box and fails the check below.
                xAccount.Get_AccCode();
                TxtAccountCode.Text = xAccount.AccountCode ?? string.Empty;
                if (string.IsNullOrWhiteSpace(xAccount.AccountCode))
                {
                    if (x)
                        xClsMain.ShowValidationAlert(Messages.MessageTexts.abM());
                    return false;
                }
                return true;
            }
            catch (Exception excp)
            {
                // The exception is logged under Accounting with Error severity. The error alert
                // appears only when x is true, and false is returned either way.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(excp, RalveDor.Models.DaqiqErrorCategory.Accounting, Messages.MessageTexts.abm(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.abN(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                if (x)
                    xClsMain.ShowErrorAlert(Messages.MessageTexts.abn());
                return false;
            }
        }
    }
}
