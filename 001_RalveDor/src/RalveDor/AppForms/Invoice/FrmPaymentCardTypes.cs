/*
 * Maintains the payment methods table behind a grid on the left and an editor panel on the right.
 * The first load is deferred until after the form first paints. It then checks view permission,
 * ensures the schema, loads the account lookup and the method list, and resets the editor.
 * Selecting a grid row copies that row into the editors and sets _currentId, which tells Save
 * whether to insert or update. Image choices and deletions are only staged in fields and are
 * written to disk and to ImagePath after the row is saved. The account lookup resolves typed text
 * to an existing account, or offers a quick-add dialog and reloads the list so the new account can
 * be selected.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>   واجهة تعريف طرق الدفع والبطاقات.  </summary>
    public class FrmPaymentCardTypes : XtraForm
    {
        /// <summary>
        /// Backing table of the methods grid, replaced on every LoadMethods call;
        /// SelectMethodInGrid scans it by row index to refocus a saved record.
        /// </summary>
        private DataTable _methods;
        /// <summary>
        /// Source of the account lookup and of FindAccountIdByText, replaced on every LoadAccounts
        /// call.
        /// </summary>
        private DataTable _accounts;
        /// <summary>
        /// Id of the record shown in the editors; 0 means a new unsaved record. ExecuteSave inserts
        /// when this is 0 or less and then sets it to the id the insert returned.
        /// </summary>
        private int _currentId;
        /// <summary>
        /// ImagePath stored for the loaded record; it is needed to delete the old file and to build
        /// the thumbnail.
        /// </summary>
        private string _currentImagePath = string.Empty;
        /// <summary>
        /// Source file chosen in the dialog but not yet saved; a non-empty value at save time makes
        /// ExecuteSave copy it through SaveCardImage.
        /// </summary>
        private string _pendingImageSourcePath = string.Empty;
        /// <summary>
        /// Staged image deletion. It and _pendingImageSourcePath are never both set, because
        /// choosing an image clears this flag and deleting clears the pending path.
        /// </summary>
        private bool _removeImage;
        /// <summary>
        /// Cached permission record, null until RunInitialLoad assigns it; PR fetches a fresh one
        /// while this is null.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// Button editor for the action column, created once and reused on every RefreshMethods
        /// rebuild.
        /// </summary>
        private RepositoryItemButtonEdit _repEditButton;
        /// <summary>
        /// Re-entry guard, because both ProcessNewValue and KeyDown can call TryCreateQuickAccount;
        /// while the quick-add dialog is open, a second call returns false.
        /// </summary>
        private bool _openingQuickAccount;
        /// <summary>
        /// Makes the Load handler schedule the initial load at most once, even if Load is raised
        /// again.
        /// </summary>
        private bool _initialLoadScheduled;

        private System.ComponentModel.IContainer components;
        private PanelControl pnlMain;
        private DevExpress.XtraGrid.GridControl gcMethods;
        private DevExpress.XtraGrid.Views.Grid.GridView gvMethods;
        private TextEdit txtCode;
        private TextEdit txtNameAr;
        private TextEdit txtNameEn;
        private ComboBoxEdit cmbKind;
        private GridLookUpEdit glAccount;
        private DevExpress.XtraGrid.Views.Grid.GridView glAccountView;
        private SpinEdit spDisplayOrder;
        private CheckEdit chkActive;
        private CheckEdit chkRequiresReference;
        private CheckEdit chkRequiresTerminal;
        private PictureEdit picCard;
        private SimpleButton btnChooseImage;
        private SimpleButton btnDeleteImage;
        private SimpleButton btnNew;
        private SimpleButton btnSave;
        private SimpleButton btnDisable;
        private SimpleButton btnClose;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem16;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem17;
        private DevExpress.XtraLayout.LayoutControlItem pnlImage;

        /// <summary>   بطاقات الصلاحيات.  </summary>
        private PermissionRecord PR => _pr ?? PermissionService.For(nameof(FrmPaymentCardTypes));

        /// <summary>
        /// Read only by ApplyModernTheme during the deferred initial load, so it must be set before
        /// that runs; changing it later does not restyle the form.
        /// </summary>
        public bool IsDarkMode { get; set; }

        /// <summary>
        /// Both FocusedRowChanged and DoubleClick overwrite the editors with the focused row, so
        /// moving focus discards unsaved edits in the panel.
        /// </summary>
        public FrmPaymentCardTypes()
        {
            InitializeComponent();
            Load += FrmPaymentCardTypes_Load;
            btnNew.Click += (s, e) => ExecuteNew();
            btnSave.Click += (s, e) => ExecuteSave();
            btnDisable.Click += (s, e) => ExecuteDisable();
            btnChooseImage.Click += (s, e) => ExecuteChooseImage();
            btnDeleteImage.Click += (s, e) => ExecuteDeleteImage();
            btnClose.Click += (s, e) => Close();
            gvMethods.FocusedRowChanged += (s, e) => ExecuteLoadSelectedMethod();
            gvMethods.DoubleClick += (s, e) => ExecuteLoadSelectedMethod();
            glAccount.Properties.ProcessNewValue += GlAccount_ProcessNewValue;
            glAccount.KeyDown += GlAccount_KeyDown;
        }

        private void FrmPaymentCardTypes_Load(object sender, EventArgs e)
        {
            if (_initialLoadScheduled)
            {
                return;
            }

            _initialLoadScheduled = true;
            // RunInitialLoad is handed to the helper under a key so the form can appear before the
            // database work starts.
            MelroliaUiPerformanceHelper.RunAfterFirstPaint(this, "PaymentCardTypesInitialLoad", RunInitialLoad, 700);
        }

        /// <summary>
        /// The order matters. Permission is checked before any query, and the schema is ensured
        /// before the tables are read. ExecuteNew runs last, so any row that focus changes loaded
        /// into the editors while the grid was bound is replaced by a blank new record.
        /// </summary>
        private void RunInitialLoad()
        {
            try
            {
                // Caching the record here means every later PR access, including ApplyPermissions
                // and ExecuteSave, uses this same instance.
                _pr = PermissionService.For(nameof(FrmPaymentCardTypes));
                if (!PR.CanView)
                {
                    MessageBox.Show(global::RalveDor.Properties.Resources.NoPermissionMsg, global::RalveDor.Properties.Resources.PermissionTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The close is posted with BeginInvoke so it runs after this callback returns
                    // rather than tearing the form down inside it.
                    BeginInvoke(new Action(Close));
                    return;
                }

                ApplyModernTheme();
                InvoicePaymentMethodRepository.EnsureSchema();
                QuickAccountPostingRuleResolver.EnsureQuickAccountRules();
                LoadAccounts();
                LoadMethods();
                ApplyPermissions();
                ExecuteNew();
            }
            catch (Exception ex)
            {
                // Any failure in the load chain is logged under the UI category, and the user sees
                // the generic payment-method failure message.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "PaymentCardTypesInitialLoadFailed", nameof(FrmPaymentCardTypes), null, "Initial load of payment card types", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodSaveFailedMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Chooses the form, card, text and control colours from IsDarkMode. The accent colour is
        /// applied only to the Save button, which also gets white text.
        /// </summary>
        private void ApplyModernTheme()
        {
            var formBack = IsDarkMode ? Color.FromArgb(18, 22, 25) : Color.FromArgb(244, 247, 250);
            var cardBack = IsDarkMode ? Color.FromArgb(25, 30, 33) : Color.White;
            var textColor = IsDarkMode ? Color.FromArgb(235, 239, 244) : Color.FromArgb(34, 40, 47);
            var controlBack = IsDarkMode ? Color.FromArgb(35, 40, 44) : Color.FromArgb(238, 242, 246);
            var accent = Color.FromArgb(245, 158, 22);

            BackColor = formBack;
            pnlMain.BackColor = cardBack;

            // Only these six editors are restyled; the check boxes and the picture editor keep
            // their designer appearance.
            foreach (var edit in new BaseEdit[] { txtCode, txtNameAr, txtNameEn, cmbKind, glAccount, spDisplayOrder })
            {
                edit.Properties.Appearance.BackColor = controlBack;
                edit.Properties.Appearance.ForeColor = textColor;
                edit.Properties.Appearance.Options.UseBackColor = true;
                edit.Properties.Appearance.Options.UseForeColor = true;
            }

            foreach (var button in new SimpleButton[] { btnNew, btnSave, btnDisable, btnChooseImage, btnDeleteImage, btnClose })
            {
                button.Appearance.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
                button.Appearance.Options.UseFont = true;
                button.Appearance.BackColor = button == btnSave ? accent : (IsDarkMode ? Color.FromArgb(44, 50, 55) : Color.FromArgb(234, 239, 245));
                button.Appearance.ForeColor = button == btnSave ? Color.White : textColor;
                button.Appearance.Options.UseBackColor = true;
                button.Appearance.Options.UseForeColor = true;
            }

            gvMethods.Appearance.Row.BackColor = cardBack;
            gvMethods.Appearance.Row.ForeColor = textColor;
            gvMethods.Appearance.HeaderPanel.BackColor = controlBack;
            gvMethods.Appearance.HeaderPanel.ForeColor = textColor;
            gvMethods.Appearance.Row.Options.UseBackColor = true;
            gvMethods.Appearance.Row.Options.UseForeColor = true;
            gvMethods.Appearance.HeaderPanel.Options.UseBackColor = true;
            gvMethods.Appearance.HeaderPanel.Options.UseForeColor = true;
        }

        /// <summary>
        /// Approve counts as a grant of add, edit and delete. Save is enabled when either add or
        /// edit is allowed, and ExecuteSave re-checks the right that matches insert or update.
        /// </summary>
        private void ApplyPermissions()
        {
            var canAdd = PR.CanAdd || PR.CanApprove;
            var canEdit = PR.CanEdit || PR.CanApprove;
            var canDelete = PR.CanDelete || PR.CanApprove;

            btnNew.Enabled = canAdd;
            btnSave.Enabled = canAdd || canEdit;
            btnDisable.Enabled = canDelete;
        }

        /// <summary>
        /// Returns a SQL condition on alias "a" from ChartFamilyService. It returns "1=1", which
        /// shows all accounts, when the helper gives blank text or "1=1" or throws. Otherwise the
        /// condition is wrapped in parentheses so any OR inside it cannot bind with the surrounding
        /// ANDs.
        /// </summary>
        private static string BuildAccountVisibilityClause(int[] extraVisibleAccountIds)
        {
            try
            {
                var clause = ChartFamilyService.SqlVisibilityClauseKeeping("a", extraVisibleAccountIds);
                if (string.IsNullOrWhiteSpace(clause) || clause == "1=1")
                {
                    return "1=1";
                }

                return "(" + clause + ")";
            }
            catch (Exception)
            {
                return "1=1";
            }
        }

        /// <summary>
        /// Both the passed id and the lookup's current EditValue are kept visible, so the selected
        /// account still displays after a reload. For example, quick-add creating account 57 calls
        /// LoadAccounts(57), and account 57 stays in the list even if the visibility rules would
        /// hide it. A 0 passed as either id is forwarded to the helper as is.
        /// </summary>
        private void LoadAccounts(int extraVisibleAccountId = 0)
        {
            var visibilityClause = BuildAccountVisibilityClause(new[] { extraVisibleAccountId, ToInt32(glAccount.EditValue) });
            _accounts = new DataTable();
            using (var db = new DatabaseAccess())
            {
                // Lists active, non-deleted, non-divider accounts that have a parent and whose
                // level is SUB, with a null level treated as SUB, ordered by code. Only the
                // visibility clause is spliced into the SQL text.
                db.GetData($@"
SELECT a.AccountId, a.AccountCode AS FormattedCode, a.NameAr AS AccountName, CONCAT_WS(' - ', a.AccountCode, a.NameAr) AS DisplayName
FROM accounts a
WHERE COALESCE(a.IsStopped, 0)=0
  AND COALESCE(a.IsDeleted,0)=0
  AND COALESCE(a.IsDivider,0)=0
  AND a.ParentAccountId IS NOT NULL
  AND UPPER(COALESCE(a.AccountLevel, 'SUB'))='SUB'
  AND {visibilityClause}
ORDER BY a.AccountCode;", null, _accounts);
            }

            // ValueMember is AccountId, so EditValue holds the account id that ExecuteSave reads
            // through ToInt32.
            glAccount.Properties.DataSource = _accounts;
            glAccount.Properties.ValueMember = "AccountId";
            glAccount.Properties.DisplayMember = "DisplayName";
            glAccount.Properties.NullText = "بحث بالاسم أو الكود";
            glAccount.Properties.TextEditStyle = TextEditStyles.Standard;
            glAccount.Properties.ImmediatePopup = true;
            // The popup filters rows whose text starts with what the user typed, and the popup
            // opens as soon as typing begins.
            glAccount.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            var view = glAccount.Properties.View;
            // Columns are cleared first because this method runs again after a quick add, and
            // re-adding them would duplicate the columns.
            view.Columns.Clear();
            view.Columns.AddVisible("FormattedCode", "الكود").Width = 120;
            view.Columns.AddVisible("AccountName", "اسم الحساب").Width = 260;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ColumnAutoWidth = false;
            glAccount.Properties.PopupFormSize = new Size(520, 360);
        }

        /// <summary>
        /// The LEFT JOIN keeps methods whose account row is missing, with an empty account code.
        /// There is no IsActive filter, so disabled methods stay listed. Rows are ordered by
        /// DisplayOrder, then by id.
        /// </summary>
        private void LoadMethods()
        {
            _methods = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(@"
SELECT pm.PaymentMethodId, pm.PaymentMethodCode, pm.NameAr, pm.NameEn, pm.PaymentMethodKind,
       pm.AccountId, a.AccountCode AS FormattedAccountCode, pm.RequiresReference, pm.RequiresTerminal,
       pm.IsActive, pm.DisplayOrder, pm.ImagePath
FROM paymentmethods pm
LEFT JOIN accounts a ON a.AccountId = pm.AccountId
ORDER BY pm.DisplayOrder, pm.PaymentMethodId;", null, _methods);
            }

            // Binding comes first; RefreshMethods then rebuilds the columns against the new table.
            MelroliaUiPerformanceHelper.SetGridDataSourceFast(gcMethods, gvMethods, _methods, "PaymentCardTypesMethods");
            RefreshMethods();
        }

        /// <summary>
        /// Rebuilds all columns on each call. The unbound ActionButtons column at index 0 carries
        /// the button editor, and the other columns bind by name to fields selected in LoadMethods.
        /// </summary>
        private void RefreshMethods()
        {
            gvMethods.Columns.Clear();
            EnsureActionButtonEditor();

            var actionColumn = gvMethods.Columns.AddVisible("ActionButtons", "العمليات");
            actionColumn.UnboundType = DevExpress.Data.UnboundColumnType.String;
            actionColumn.ColumnEdit = _repEditButton;
            actionColumn.OptionsColumn.AllowEdit = true;
            actionColumn.OptionsColumn.ReadOnly = false;
            // ShowAlways draws the button on every row, not just on the focused cell.
            actionColumn.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;
            actionColumn.Width = 70;
            actionColumn.VisibleIndex = 0;

            gvMethods.Columns.AddVisible("PaymentMethodCode", "رقم الطريقة").Width = 90;
            gvMethods.Columns.AddVisible("NameAr", "الاسم العربي").Width = 160;
            gvMethods.Columns.AddVisible("PaymentMethodKind", "النوع").Width = 90;
            gvMethods.Columns.AddVisible("FormattedAccountCode", "الحساب المرحل").Width = 180;
            gvMethods.Columns.AddVisible("IsActive", "فعال").Width = 70;
            gvMethods.Columns.AddVisible("DisplayOrder", "الترتيب").Width = 70;
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gvMethods);
            ArabicReportLayoutHelper.ApplyGridLayout(gvMethods);
            gvMethods.RowHeight = 34;
        }

        /// <summary>
        /// Creates the button editor only on the first call and registers it in the grid's
        /// repository items, adding it only if it is not already there.
        /// </summary>
        private void EnsureActionButtonEditor()
        {
            if (_repEditButton != null) return;

            _repEditButton = new RepositoryItemButtonEdit();
            _repEditButton.AutoHeight = false;
            _repEditButton.TextEditStyle = TextEditStyles.DisableTextEditor;
            _repEditButton.Buttons.Clear();
            _repEditButton.Buttons.Add(new EditorButton(ButtonPredefines.Glyph) { Caption = "العمليات", Kind = ButtonPredefines.Glyph });
            _repEditButton.ButtonClick += RepEditButton_ButtonClick;

            if (gcMethods != null && !gcMethods.RepositoryItems.Contains(_repEditButton))
            {
                gcMethods.RepositoryItems.Add(_repEditButton);
            }
        }

        /// <summary>
        /// Uses the focused row handle; negative handles, which are not data rows, and handles with
        /// no DataRow are ignored. Exceptions are logged and shown as a warning.
        /// </summary>
        private void RepEditButton_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            try
            {
                int rowHandle = gvMethods.FocusedRowHandle;
                if (rowHandle < 0) return;
                var row = gvMethods.GetDataRow(rowHandle);
                if (row == null) return;
                LoadMethodRowToEditor(row);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "PaymentCardTypesRowLoadFailed", nameof(FrmPaymentCardTypes), null, "Load selected payment method", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodSaveFailedMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Defaults for a new record: kind CASH, display order 10, active, reference required,
        /// terminal not required, and a 220×140 default thumbnail. Clearing the image fields drops
        /// any staged image change.
        /// </summary>
        private void ExecuteNew()
        {
            _currentId = 0;
            _currentImagePath = string.Empty;
            _pendingImageSourcePath = string.Empty;
            _removeImage = false;
            txtCode.EditValue = string.Empty;
            txtNameAr.EditValue = string.Empty;
            txtNameEn.EditValue = string.Empty;
            cmbKind.EditValue = "CASH";
            glAccount.EditValue = null;
            spDisplayOrder.EditValue = 10;
            chkActive.Checked = true;
            chkRequiresReference.Checked = true;
            chkRequiresTerminal.Checked = false;
            SetPicturePreview(MelroliaPaymentCardImageService.CreateDefaultThumbnail(new Size(220, 140)));
        }

        private void ExecuteLoadSelectedMethod()
        {
            LoadMethodRowToEditor(gvMethods.GetFocusedDataRow());
        }

        /// <summary>
        /// Copies the row into the editors. An AccountId of 0 or null sets EditValue to null, so
        /// the lookup shows its NullText. The pending image and the delete flag are reset so an
        /// unsaved change from the previous record does not carry over.
        /// </summary>
        private void LoadMethodRowToEditor(DataRow row)
        {
            if (row == null) return;

            _currentId = ToInt32(row, "PaymentMethodId");
            _currentImagePath = ToSafeString(row, "ImagePath");
            _pendingImageSourcePath = string.Empty;
            _removeImage = false;
            txtCode.EditValue = ToSafeString(row, "PaymentMethodCode");
            txtNameAr.EditValue = ToSafeString(row, "NameAr");
            txtNameEn.EditValue = ToSafeString(row, "NameEn");
            cmbKind.EditValue = ToSafeString(row, "PaymentMethodKind");
            glAccount.EditValue = ToInt32(row, "AccountId") > 0 ? ToInt32(row, "AccountId") : (object)null;
            spDisplayOrder.EditValue = ToInt32(row, "DisplayOrder");
            chkActive.Checked = ToBoolean(row, "IsActive");
            chkRequiresReference.Checked = ToBoolean(row, "RequiresReference");
            chkRequiresTerminal.Checked = ToBoolean(row, "RequiresTerminal");
            SetPicturePreview(MelroliaPaymentCardImageService.GetThumbnailOrDefault(_currentId, _currentImagePath, new Size(220, 140)));
        }

        /// <summary>
        /// Flow: check the right for insert or update, validate, write the row, apply the staged
        /// image change against _currentId, then reload and refocus. Any exception is logged under
        /// the database category.
        /// </summary>
        private void ExecuteSave()
        {
            try
            {
                // A record counts as new when _currentId is 0 or less, as set by ExecuteNew.
                var isNew = _currentId <= 0;
                if (isNew && !PR.CanAdd && !PR.CanApprove)
                {
                    MessageBox.Show(global::RalveDor.Properties.Resources.NoPermissionMsg, global::RalveDor.Properties.Resources.PermissionTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!isNew && !PR.CanEdit && !PR.CanApprove)
                {
                    MessageBox.Show(global::RalveDor.Properties.Resources.NoPermissionMsg, global::RalveDor.Properties.Resources.PermissionTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var code = ToSafeString(txtCode.EditValue).Trim();
                var nameAr = ToSafeString(txtNameAr.EditValue).Trim();
                var nameEn = ToSafeString(txtNameEn.EditValue).Trim();
                var kind = ToSafeString(cmbKind.EditValue).Trim();
                var accountId = ToInt32(glAccount.EditValue);
                // The spin value goes through ToInt32, which rounds to the nearest even integer on
                // a tie. For example, 10.6 becomes 11 and 10.5 becomes 10.
                var displayOrder = ToInt32(spDisplayOrder.EditValue);

                // Code and Arabic name are required after trimming; the English name may be empty
                // and is saved as an empty string.
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(nameAr))
                {
                    MessageBox.Show(global::RalveDor.Properties.Resources.ClassificationFillRequiredMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // An account must be selected; with no selection, ToInt32 gives 0, so this check
                // stops the save.
                if (accountId <= 0)
                {
                    MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodAccountRequiredMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A blank kind falls back to CASH, the same default ExecuteNew uses.
                if (string.IsNullOrWhiteSpace(kind))
                {
                    kind = "CASH";
                }

                using (var db = new DatabaseAccess())
                {
                    if (isNew)
                    {
                        // ImagePath is not part of the insert. The image is written in a follow-up
                        // update once the new id is known, because the image service takes that
                        // id.
                        var newId = db.ExecuteInsertGetId($@"
INSERT INTO paymentmethods
(PaymentMethodCode, NameAr, NameEn, PaymentMethodKind, AccountId, RequiresReference, RequiresTerminal, IsActive, DisplayOrder)
VALUES (@code, @name_ar, @name_en, @kind, @account_id, @requires_reference, @requires_terminal, @is_active, @display_order);",
                            new MySqlParameter("@code", code),
                            new MySqlParameter("@name_ar", nameAr),
                            new MySqlParameter("@name_en", nameEn),
                            new MySqlParameter("@kind", kind),
                            new MySqlParameter("@account_id", accountId),
                            new MySqlParameter("@requires_reference", chkRequiresReference.Checked ? 1 : 0),
                            new MySqlParameter("@requires_terminal", chkRequiresTerminal.Checked ? 1 : 0),
                            new MySqlParameter("@is_active", chkActive.Checked ? 1 : 0),
                            new MySqlParameter("@display_order", displayOrder));
                        // Setting the id here makes the image steps below and SelectMethodInGrid
                        // target the newly inserted row.
                        _currentId = Convert.ToInt32(newId);
                    }
                    else
                    {
                        // All editable columns are overwritten by id; ImagePath is left to the
                        // image steps that follow.
                        db.RunSql($@"
UPDATE paymentmethods
SET PaymentMethodCode=@code,
    NameAr=@name_ar,
    NameEn=@name_en,
    PaymentMethodKind=@kind,
    AccountId=@account_id,
    RequiresReference=@requires_reference,
    RequiresTerminal=@requires_terminal,
    IsActive=@is_active,
    DisplayOrder=@display_order
WHERE PaymentMethodId=@id;",
                            new MySqlParameter("@code", code),
                            new MySqlParameter("@name_ar", nameAr),
                            new MySqlParameter("@name_en", nameEn),
                            new MySqlParameter("@kind", kind),
                            new MySqlParameter("@account_id", accountId),
                            new MySqlParameter("@requires_reference", chkRequiresReference.Checked ? 1 : 0),
                            new MySqlParameter("@requires_terminal", chkRequiresTerminal.Checked ? 1 : 0),
                            new MySqlParameter("@is_active", chkActive.Checked ? 1 : 0),
                            new MySqlParameter("@display_order", displayOrder),
                            new MySqlParameter("@id", _currentId));
                    }

                    // The file is deleted first, then ImagePath is set to NULL. This branch and
                    // the pending-image branch are never both taken, as the staging methods clear
                    // each other's state.
                    if (_removeImage)
                    {
                        MelroliaPaymentCardImageService.DeleteCardImage(_currentId, _currentImagePath);
                        db.RunSql("UPDATE paymentmethods SET ImagePath=NULL WHERE PaymentMethodId=@id;",
                            new MySqlParameter("@id", _currentId));
                        _currentImagePath = string.Empty;
                    }

                    if (!string.IsNullOrWhiteSpace(_pendingImageSourcePath))
                    {
                        // SaveCardImage receives the id and the source file and returns the stored
                        // path, which is written to ImagePath and kept in _currentImagePath.
                        var savedPath = MelroliaPaymentCardImageService.SaveCardImage(_currentId, _pendingImageSourcePath);
                        db.RunSql("UPDATE paymentmethods SET ImagePath=@path WHERE PaymentMethodId=@id;",
                            new MySqlParameter("@path", savedPath),
                            new MySqlParameter("@id", _currentId));
                        _currentImagePath = savedPath;
                    }
                }

                MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodSavedMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadMethods();
                // Refocusing loads the saved row back into the editors through
                // ExecuteLoadSelectedMethod, which also resets the staged image state.
                SelectMethodInGrid();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "PaymentCardTypesSaveFailed", nameof(FrmPaymentCardTypes), null, "Save payment method", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodSaveFailedMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Soft disable: sets only IsActive to 0, so the row stays in the grid, and the editor is
        /// reset to a new record afterwards.
        /// </summary>
        private void ExecuteDisable()
        {
            try
            {
                // An unsaved record has nothing to disable, so the method returns without a
                // message.
                if (_currentId <= 0) return;
                if (!PR.CanDelete && !PR.CanApprove)
                {
                    MessageBox.Show(global::RalveDor.Properties.Resources.NoPermissionMsg, global::RalveDor.Properties.Resources.PermissionTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var result = MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodDisableConfirmMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes) return;

                using (var db = new DatabaseAccess())
                {
                    db.RunSql("UPDATE paymentmethods SET IsActive=0 WHERE PaymentMethodId=@id;",
                        new MySqlParameter("@id", _currentId));
                }

                LoadMethods();
                ExecuteNew();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "PaymentCardTypesDeleteFailed", nameof(FrmPaymentCardTypes), null, "Disable payment method", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(global::RalveDor.Properties.Resources.PaymentMethodSaveFailedMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only stages the chosen file and shows its preview; nothing is written until Save.
        /// </summary>
        private void ExecuteChooseImage()
        {
            string path;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = global::RalveDor.Properties.Resources.ChooseImageDialogTitle;
                dialog.Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }

            // Rejects a blank path or a file that no longer exists before any loading is
            // attempted.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                MessageBox.Show(global::RalveDor.Properties.Resources.ImageNotFoundMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Image preview;
            try
            {
                preview = MelroliaPaymentCardImageService.LoadPreviewFromFile(path, new Size(220, 140));
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "PaymentCardImagePreviewFailed", nameof(FrmPaymentCardTypes), null, "Load card image preview", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(global::RalveDor.Properties.Resources.ImageNotFoundMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // State changes only after the preview has loaded, so an unreadable file is never
            // staged. Choosing an image also cancels a staged delete.
            _pendingImageSourcePath = path;
            _removeImage = false;
            SetPicturePreview(preview);
        }

        /// <summary>
        /// Deletion is staged only for a saved record that has a stored path. For a new record, or
        /// a chosen but unsaved image, this just drops the pending file. For example, with
        /// _currentId 0 and a chosen file, the pending path is cleared and _removeImage stays
        /// false.
        /// </summary>
        private void ExecuteDeleteImage()
        {
            _pendingImageSourcePath = string.Empty;
            _removeImage = _currentId > 0 && !string.IsNullOrWhiteSpace(_currentImagePath);
            SetPicturePreview(MelroliaPaymentCardImageService.CreateDefaultThumbnail(new Size(220, 140)));
        }

        /// <summary>
        /// Disposes the previously shown image after the swap, so an image passed here belongs to
        /// picCard from then on and must not be disposed or reused elsewhere.
        /// </summary>
        private void SetPicturePreview(Image image)
        {
            var oldImage = picCard.Image;
            picCard.Image = image;
            if (oldImage != null)
            {
                oldImage.Dispose();
            }
        }

        /// <summary>
        /// Scans _methods for _currentId and converts the data-source index to a grid row handle
        /// with GetRowHandle, so sorting in the view does not matter. If no row matches, focus is
        /// left unchanged.
        /// </summary>
        private void SelectMethodInGrid()
        {
            if (_currentId <= 0 || _methods == null) return;
            for (var i = 0; i < _methods.Rows.Count; i++)
            {
                if (ToInt32(_methods.Rows[i], "PaymentMethodId") != _currentId) continue;
                gvMethods.FocusedRowHandle = gvMethods.GetRowHandle(i);
                // The load is called explicitly because FocusedRowChanged does not fire when the
                // handle is already focused.
                ExecuteLoadSelectedMethod();
                return;
            }
        }

        /// <summary>
        /// Called when the typed text matches no lookup item. An exact match by code or name
        /// selects that account; otherwise the user is offered a quick create. Handled is true only
        /// when an account ends up selected.
        /// </summary>
        private void GlAccount_ProcessNewValue(object sender, ProcessNewValueEventArgs e)
        {
            try
            {
                var text = Convert.ToString(e.DisplayValue)?.Trim();
                if (string.IsNullOrWhiteSpace(text)) return;

                var existingId = FindAccountIdByText(text);
                if (existingId > 0)
                {
                    glAccount.EditValue = existingId;
                    e.Handled = true;
                    return;
                }

                e.Handled = TryCreateQuickAccount(text);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "PaymentCardQuickAccountProcessNewValueFailed", nameof(FrmPaymentCardTypes), null, "Quick account from payment card", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(global::RalveDor.Properties.Resources.QuickAccountPostingSelectFailedMsg, global::RalveDor.Properties.Resources.ValidationTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Enter with no account selected goes through the same resolution. When an account is
        /// created, SuppressKeyPress keeps Enter from reaching the editor.
        /// </summary>
        private void GlAccount_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }

            // An account is already selected, so Enter keeps its normal behaviour.
            if (ToInt32(glAccount.EditValue) > 0)
            {
                return;
            }

            var text = ToSafeString(glAccount.Text).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var existingId = FindAccountIdByText(text);
            if (existingId > 0)
            {
                glAccount.EditValue = existingId;
                e.Handled = true;
                return;
            }

            if (TryCreateQuickAccount(text))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Case-insensitive exact match on the trimmed text against the code, the name, or the
        /// "code - name" display text. The first match in code order wins, and 0 means no match or
        /// no list. For example, "101 - cash" matches a DisplayName of "101 - Cash".
        /// </summary>
        private int FindAccountIdByText(string text)
        {
            if (_accounts == null || string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            var normalized = text.Trim();
            foreach (DataRow row in _accounts.Rows)
            {
                var accountCode = ToSafeString(row, "FormattedCode").Trim();
                var accountName = ToSafeString(row, "AccountName").Trim();
                var displayValue = ToSafeString(row, "DisplayName").Trim();
                if (string.Equals(normalized, accountCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalized, accountName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalized, displayValue, StringComparison.OrdinalIgnoreCase))
                {
                    return ToInt32(row, "AccountId");
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns true only when the guard is clear, the input is non-blank, the user has add or
        /// approve rights, the user confirms, and the dialog returns OK with a positive
        /// CreatedAccountId. The finally block clears the guard on every path after the dialog
        /// opens.
        /// </summary>
        private bool TryCreateQuickAccount(string text)
        {
            if (_openingQuickAccount)
            {
                return false;
            }

            var input = ToSafeString(text).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            if (!PR.CanAdd && !PR.CanApprove)
            {
                MessageBox.Show(global::RalveDor.Properties.Resources.NoPermissionMsg, global::RalveDor.Properties.Resources.PermissionTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var result = MessageBox.Show(
                "قيمة الطلب: " + input + "." + Environment.NewLine +
                "هل تود إنشاء حساب جديد بطلب من نظام التحصيل؟",
                "حساب جديد",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                return false;
            }

            try
            {
                _openingQuickAccount = true;
                using (var frm = FrmAccountQuickAddNew.ForPaymentCard(input, false))
                {
                    if (frm.ShowDialog(this) != DialogResult.OK || frm.CreatedAccountId <= 0)
                    {
                        return false;
                    }

                    // The list is reloaded with the new id kept visible before EditValue is
                    // assigned, so the lookup has a row to display for that id.
                    LoadAccounts(frm.CreatedAccountId);
                    glAccount.EditValue = frm.CreatedAccountId;
                    return true;
                }
            }
            finally
            {
                _openingQuickAccount = false;
            }
        }

        /// <summary>
        /// Null and DBNull give 0, and so do format, cast and overflow failures. For example, "abc"
        /// gives 0 and a long of 3000000000 overflows to 0.
        /// </summary>
        private static int ToInt32(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            if (value is int intValue) return intValue;
            try { return Convert.ToInt32(value); }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
            catch (OverflowException) { return 0; }
        }

        /// <summary>
        /// Null, DBNull and failed conversions give false. Numbers convert as non-zero meaning
        /// true, but the string "1" throws FormatException and so gives false.
        /// </summary>
        private static bool ToBoolean(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool boolValue) return boolValue;
            try { return Convert.ToBoolean(value); }
            catch (FormatException) { return false; }
            catch (InvalidCastException) { return false; }
            catch (OverflowException) { return false; }
        }

        /// <summary>
        /// Null and DBNull give an empty string; other values use Convert.ToString, with a null
        /// result also turned into an empty string.
        /// </summary>
        private static string ToSafeString(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            var text = value as string;
            if (text != null) return text;
            return Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// These row overloads return the default value when the row is null or the column is
        /// missing, instead of throwing.
        /// </summary>
        private static int ToInt32(DataRow row, string column)
        {
            if (row != null && row.Table.Columns.Contains(column)) return ToInt32(row[column]);
            return 0;
        }

        private static bool ToBoolean(DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column) && ToBoolean(row[column]);
        }

        private static string ToSafeString(DataRow row, string column)
        {
            if (row != null && row.Table.Columns.Contains(column)) return ToSafeString(row[column]);
            return string.Empty;
        }

        /// <summary>
        /// Disposes the designer components container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a right-to-left, borderless form with the methods grid on the left and
        /// the editor fields on the right. The kind combo offers CASH, CARD, BANK and OTHER, the
        /// display order spin starts at 10, and the methods grid view is not editable.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlMain = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.picCard = new DevExpress.XtraEditors.PictureEdit();
            this.btnDeleteImage = new DevExpress.XtraEditors.SimpleButton();
            this.txtCode = new DevExpress.XtraEditors.TextEdit();
            this.txtNameAr = new DevExpress.XtraEditors.TextEdit();
            this.btnClose = new DevExpress.XtraEditors.SimpleButton();
            this.btnDisable = new DevExpress.XtraEditors.SimpleButton();
            this.btnNew = new DevExpress.XtraEditors.SimpleButton();
            this.txtNameEn = new DevExpress.XtraEditors.TextEdit();
            this.btnSave = new DevExpress.XtraEditors.SimpleButton();
            this.cmbKind = new DevExpress.XtraEditors.ComboBoxEdit();
            this.glAccount = new DevExpress.XtraEditors.GridLookUpEdit();
            this.glAccountView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.chkRequiresTerminal = new DevExpress.XtraEditors.CheckEdit();
            this.chkRequiresReference = new DevExpress.XtraEditors.CheckEdit();
            this.btnChooseImage = new DevExpress.XtraEditors.SimpleButton();
            this.chkActive = new DevExpress.XtraEditors.CheckEdit();
            this.spDisplayOrder = new DevExpress.XtraEditors.SpinEdit();
            this.gcMethods = new DevExpress.XtraGrid.GridControl();
            this.gvMethods = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem16 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            this.pnlImage = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem17 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).BeginInit();
            this.pnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picCard.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNameAr.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNameEn.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbKind.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.glAccount.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.glAccountView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkRequiresTerminal.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkRequiresReference.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActive.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spDisplayOrder.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gcMethods)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvMethods)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem16)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem17)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlMain.Controls.Add(this.layoutControl1);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Padding = new System.Windows.Forms.Padding(5);
            this.pnlMain.Size = new System.Drawing.Size(1100, 645);
            this.pnlMain.TabIndex = 0;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.picCard);
            this.layoutControl1.Controls.Add(this.btnDeleteImage);
            this.layoutControl1.Controls.Add(this.txtCode);
            this.layoutControl1.Controls.Add(this.txtNameAr);
            this.layoutControl1.Controls.Add(this.btnClose);
            this.layoutControl1.Controls.Add(this.btnDisable);
            this.layoutControl1.Controls.Add(this.btnNew);
            this.layoutControl1.Controls.Add(this.txtNameEn);
            this.layoutControl1.Controls.Add(this.btnSave);
            this.layoutControl1.Controls.Add(this.cmbKind);
            this.layoutControl1.Controls.Add(this.glAccount);
            this.layoutControl1.Controls.Add(this.chkRequiresTerminal);
            this.layoutControl1.Controls.Add(this.chkRequiresReference);
            this.layoutControl1.Controls.Add(this.btnChooseImage);
            this.layoutControl1.Controls.Add(this.chkActive);
            this.layoutControl1.Controls.Add(this.spDisplayOrder);
            this.layoutControl1.Controls.Add(this.gcMethods);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(5, 5);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1090, 635);
            this.layoutControl1.TabIndex = 7;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // picCard
            // 
            this.picCard.Location = new System.Drawing.Point(676, 377);
            this.picCard.Name = "picCard";
            this.picCard.Properties.ShowCameraMenuItem = DevExpress.XtraEditors.Controls.CameraMenuItemVisibility.Auto;
            this.picCard.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            this.picCard.Size = new System.Drawing.Size(391, 191);
            this.picCard.StyleController = this.layoutControl1;
            this.picCard.TabIndex = 0;
            // 
            // btnDeleteImage
            // 
            this.btnDeleteImage.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.btnDeleteImage.Appearance.Options.UseFont = true;
            this.btnDeleteImage.Location = new System.Drawing.Point(676, 308);
            this.btnDeleteImage.Name = "btnDeleteImage";
            this.btnDeleteImage.Size = new System.Drawing.Size(196, 34);
            this.btnDeleteImage.StyleController = this.layoutControl1;
            this.btnDeleteImage.TabIndex = 12;
            this.btnDeleteImage.Text = "حذف الصورة";
            // 
            // txtCode
            // 
            this.txtCode.Location = new System.Drawing.Point(676, 16);
            this.txtCode.Name = "txtCode";
            this.txtCode.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.txtCode.Properties.Appearance.Options.UseFont = true;
            this.txtCode.Size = new System.Drawing.Size(299, 38);
            this.txtCode.StyleController = this.layoutControl1;
            this.txtCode.TabIndex = 0;
            // 
            // txtNameAr
            // 
            this.txtNameAr.Location = new System.Drawing.Point(676, 60);
            this.txtNameAr.Name = "txtNameAr";
            this.txtNameAr.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.txtNameAr.Properties.Appearance.Options.UseFont = true;
            this.txtNameAr.Size = new System.Drawing.Size(299, 38);
            this.txtNameAr.StyleController = this.layoutControl1;
            this.txtNameAr.TabIndex = 3;
            // 
            // btnClose
            // 
            this.btnClose.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.btnClose.Appearance.Options.UseFont = true;
            this.btnClose.Location = new System.Drawing.Point(16, 574);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(318, 45);
            this.btnClose.StyleController = this.layoutControl1;
            this.btnClose.TabIndex = 16;
            this.btnClose.Text = "إغلاق";
            // 
            // btnDisable
            // 
            this.btnDisable.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.btnDisable.Appearance.Options.UseFont = true;
            this.btnDisable.Location = new System.Drawing.Point(340, 574);
            this.btnDisable.Name = "btnDisable";
            this.btnDisable.Size = new System.Drawing.Size(330, 45);
            this.btnDisable.StyleController = this.layoutControl1;
            this.btnDisable.TabIndex = 15;
            this.btnDisable.Text = "تعطيل";
            // 
            // btnNew
            // 
            this.btnNew.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.btnNew.Appearance.Options.UseFont = true;
            this.btnNew.Location = new System.Drawing.Point(676, 574);
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new System.Drawing.Size(196, 45);
            this.btnNew.StyleController = this.layoutControl1;
            this.btnNew.TabIndex = 14;
            this.btnNew.Text = "جديد";
            // 
            // txtNameEn
            // 
            this.txtNameEn.Location = new System.Drawing.Point(676, 104);
            this.txtNameEn.Name = "txtNameEn";
            this.txtNameEn.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.txtNameEn.Properties.Appearance.Options.UseFont = true;
            this.txtNameEn.Size = new System.Drawing.Size(299, 38);
            this.txtNameEn.StyleController = this.layoutControl1;
            this.txtNameEn.TabIndex = 4;
            // 
            // btnSave
            // 
            this.btnSave.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.btnSave.Appearance.Options.UseFont = true;
            this.btnSave.Location = new System.Drawing.Point(878, 574);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(196, 45);
            this.btnSave.StyleController = this.layoutControl1;
            this.btnSave.TabIndex = 13;
            this.btnSave.Text = "حفظ";
            // 
            // cmbKind
            // 
            this.cmbKind.Location = new System.Drawing.Point(676, 148);
            this.cmbKind.Name = "cmbKind";
            this.cmbKind.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.cmbKind.Properties.Appearance.Options.UseFont = true;
            this.cmbKind.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbKind.Properties.Items.AddRange(new object[] {
            "CASH",
            "CARD",
            "BANK",
            "OTHER"});
            this.cmbKind.Size = new System.Drawing.Size(299, 38);
            this.cmbKind.StyleController = this.layoutControl1;
            this.cmbKind.TabIndex = 5;
            // 
            // glAccount
            // 
            this.glAccount.Location = new System.Drawing.Point(676, 192);
            this.glAccount.Name = "glAccount";
            this.glAccount.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.glAccount.Properties.Appearance.Options.UseFont = true;
            this.glAccount.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.glAccount.Properties.PopupView = this.glAccountView;
            this.glAccount.Size = new System.Drawing.Size(299, 38);
            this.glAccount.StyleController = this.layoutControl1;
            this.glAccount.TabIndex = 6;
            // 
            // glAccountView
            // 
            this.glAccountView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.glAccountView.Name = "glAccountView";
            this.glAccountView.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.glAccountView.OptionsView.ShowGroupPanel = false;
            // 
            // chkRequiresTerminal
            // 
            this.chkRequiresTerminal.Location = new System.Drawing.Point(676, 280);
            this.chkRequiresTerminal.Name = "chkRequiresTerminal";
            this.chkRequiresTerminal.Properties.Caption = "يتطلب جهاز دفع";
            this.chkRequiresTerminal.Size = new System.Drawing.Size(144, 22);
            this.chkRequiresTerminal.StyleController = this.layoutControl1;
            this.chkRequiresTerminal.TabIndex = 10;
            // 
            // chkRequiresReference
            // 
            this.chkRequiresReference.Location = new System.Drawing.Point(826, 280);
            this.chkRequiresReference.Name = "chkRequiresReference";
            this.chkRequiresReference.Properties.Caption = "يتطلب مرجع";
            this.chkRequiresReference.Size = new System.Drawing.Size(129, 22);
            this.chkRequiresReference.StyleController = this.layoutControl1;
            this.chkRequiresReference.TabIndex = 9;
            // 
            // btnChooseImage
            // 
            this.btnChooseImage.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.btnChooseImage.Appearance.Options.UseFont = true;
            this.btnChooseImage.Location = new System.Drawing.Point(878, 308);
            this.btnChooseImage.Name = "btnChooseImage";
            this.btnChooseImage.Size = new System.Drawing.Size(196, 34);
            this.btnChooseImage.StyleController = this.layoutControl1;
            this.btnChooseImage.TabIndex = 11;
            this.btnChooseImage.Text = "اختيار صورة";
            // 
            // chkActive
            // 
            this.chkActive.Location = new System.Drawing.Point(961, 280);
            this.chkActive.Name = "chkActive";
            this.chkActive.Properties.Caption = "فعال";
            this.chkActive.Size = new System.Drawing.Size(113, 22);
            this.chkActive.StyleController = this.layoutControl1;
            this.chkActive.TabIndex = 8;
            // 
            // spDisplayOrder
            // 
            this.spDisplayOrder.EditValue = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.spDisplayOrder.Location = new System.Drawing.Point(676, 236);
            this.spDisplayOrder.Name = "spDisplayOrder";
            this.spDisplayOrder.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.spDisplayOrder.Properties.Appearance.Options.UseFont = true;
            this.spDisplayOrder.Properties.Appearance.Options.UseTextOptions = true;
            this.spDisplayOrder.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.spDisplayOrder.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spDisplayOrder.Size = new System.Drawing.Size(299, 38);
            this.spDisplayOrder.StyleController = this.layoutControl1;
            this.spDisplayOrder.TabIndex = 7;
            // 
            // gcMethods
            // 
            this.gcMethods.Location = new System.Drawing.Point(16, 16);
            this.gcMethods.MainView = this.gvMethods;
            this.gcMethods.Name = "gcMethods";
            this.gcMethods.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.gcMethods.Size = new System.Drawing.Size(654, 552);
            this.gcMethods.TabIndex = 2;
            this.gcMethods.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvMethods});
            // 
            // gvMethods
            // 
            this.gvMethods.GridControl = this.gcMethods;
            this.gvMethods.Name = "gvMethods";
            this.gvMethods.OptionsBehavior.Editable = false;
            this.gvMethods.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem5,
            this.layoutControlItem6,
            this.layoutControlItem7,
            this.layoutControlItem8,
            this.layoutControlItem9,
            this.layoutControlItem10,
            this.layoutControlItem16,
            this.layoutControlItem13,
            this.layoutControlItem15,
            this.layoutControlItem14,
            this.pnlImage,
            this.layoutControlItem17,
            this.layoutControlItem11});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1090, 635);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.gcMethods;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(660, 558);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem2.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem2.Control = this.txtCode;
            this.layoutControlItem2.Location = new System.Drawing.Point(660, 0);
            this.layoutControlItem2.MaxSize = new System.Drawing.Size(404, 44);
            this.layoutControlItem2.MinSize = new System.Drawing.Size(404, 44);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new System.Drawing.Size(404, 44);
            this.layoutControlItem2.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem2.Text = "رقم الطريقة";
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem3.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem3.Control = this.txtNameAr;
            this.layoutControlItem3.Location = new System.Drawing.Point(660, 44);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem3.Size = new System.Drawing.Size(404, 44);
            this.layoutControlItem3.Text = "الاسم بالعربية";
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem4.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem4.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem4.Control = this.txtNameEn;
            this.layoutControlItem4.Location = new System.Drawing.Point(660, 88);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem4.Size = new System.Drawing.Size(404, 44);
            this.layoutControlItem4.Text = "الاسم بالإنجليزية";
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem5.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem5.Control = this.cmbKind;
            this.layoutControlItem5.Location = new System.Drawing.Point(660, 132);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem5.Size = new System.Drawing.Size(404, 44);
            this.layoutControlItem5.Text = "نوع الطريقة";
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem6.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem6.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem6.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem6.Control = this.glAccount;
            this.layoutControlItem6.Location = new System.Drawing.Point(660, 176);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem6.Size = new System.Drawing.Size(404, 44);
            this.layoutControlItem6.Text = "الحساب المرحل";
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem7.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem7.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.layoutControlItem7.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem7.Control = this.spDisplayOrder;
            this.layoutControlItem7.Location = new System.Drawing.Point(660, 220);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem7.Size = new System.Drawing.Size(404, 44);
            this.layoutControlItem7.Text = "ترتيب العرض";
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.chkActive;
            this.layoutControlItem8.Location = new System.Drawing.Point(945, 264);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(119, 28);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.chkRequiresReference;
            this.layoutControlItem9.Location = new System.Drawing.Point(810, 264);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(135, 28);
            this.layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.chkRequiresTerminal;
            this.layoutControlItem10.Location = new System.Drawing.Point(660, 264);
            this.layoutControlItem10.Name = "layoutControlItem10";
            this.layoutControlItem10.Size = new System.Drawing.Size(150, 28);
            this.layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem16
            // 
            this.layoutControlItem16.Control = this.btnClose;
            this.layoutControlItem16.Location = new System.Drawing.Point(0, 558);
            this.layoutControlItem16.MaxSize = new System.Drawing.Size(0, 51);
            this.layoutControlItem16.MinSize = new System.Drawing.Size(44, 51);
            this.layoutControlItem16.Name = "layoutControlItem16";
            this.layoutControlItem16.Size = new System.Drawing.Size(324, 51);
            this.layoutControlItem16.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem16.TextVisible = false;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.Control = this.btnSave;
            this.layoutControlItem13.Location = new System.Drawing.Point(862, 558);
            this.layoutControlItem13.MaxSize = new System.Drawing.Size(0, 51);
            this.layoutControlItem13.MinSize = new System.Drawing.Size(37, 51);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new System.Drawing.Size(202, 51);
            this.layoutControlItem13.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem13.TextVisible = false;
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.Control = this.btnDisable;
            this.layoutControlItem15.Location = new System.Drawing.Point(324, 558);
            this.layoutControlItem15.MaxSize = new System.Drawing.Size(0, 51);
            this.layoutControlItem15.MinSize = new System.Drawing.Size(45, 51);
            this.layoutControlItem15.Name = "layoutControlItem15";
            this.layoutControlItem15.Size = new System.Drawing.Size(336, 51);
            this.layoutControlItem15.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem14
            // 
            this.layoutControlItem14.Control = this.btnNew;
            this.layoutControlItem14.Location = new System.Drawing.Point(660, 558);
            this.layoutControlItem14.MaxSize = new System.Drawing.Size(0, 51);
            this.layoutControlItem14.MinSize = new System.Drawing.Size(40, 51);
            this.layoutControlItem14.Name = "layoutControlItem14";
            this.layoutControlItem14.Size = new System.Drawing.Size(202, 51);
            this.layoutControlItem14.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem14.TextVisible = false;
            // 
            // pnlImage
            // 
            this.pnlImage.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.pnlImage.AppearanceItemCaption.Options.UseFont = true;
            this.pnlImage.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            this.pnlImage.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.pnlImage.Control = this.picCard;
            this.pnlImage.Location = new System.Drawing.Point(660, 332);
            this.pnlImage.MaxSize = new System.Drawing.Size(0, 226);
            this.pnlImage.MinSize = new System.Drawing.Size(91, 226);
            this.pnlImage.Name = "pnlImage";
            this.pnlImage.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.pnlImage.Size = new System.Drawing.Size(404, 226);
            this.pnlImage.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.pnlImage.Text = "صورة البطاقة";
            this.pnlImage.TextLocation = DevExpress.Utils.Locations.Top;
            // 
            // layoutControlItem17
            // 
            this.layoutControlItem17.Control = this.btnDeleteImage;
            this.layoutControlItem17.Location = new System.Drawing.Point(660, 292);
            this.layoutControlItem17.MaxSize = new System.Drawing.Size(0, 40);
            this.layoutControlItem17.MinSize = new System.Drawing.Size(69, 40);
            this.layoutControlItem17.Name = "layoutControlItem17";
            this.layoutControlItem17.Size = new System.Drawing.Size(202, 40);
            this.layoutControlItem17.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem17.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.btnChooseImage;
            this.layoutControlItem11.Location = new System.Drawing.Point(862, 292);
            this.layoutControlItem11.MaxSize = new System.Drawing.Size(0, 40);
            this.layoutControlItem11.MinSize = new System.Drawing.Size(70, 40);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Size = new System.Drawing.Size(202, 40);
            this.layoutControlItem11.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem11.TextVisible = false;
            // 
            // FrmPaymentCardTypes
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 645);
            this.Controls.Add(this.pnlMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FrmPaymentCardTypes";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "أنواع بطاقات الدفع";
            ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).EndInit();
            this.pnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picCard.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNameAr.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNameEn.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbKind.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.glAccount.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.glAccountView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkRequiresTerminal.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkRequiresReference.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActive.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spDisplayOrder.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gcMethods)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvMethods)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem16)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem17)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
