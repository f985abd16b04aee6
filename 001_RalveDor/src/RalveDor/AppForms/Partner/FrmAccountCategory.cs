/*
 * Hosts a WPF category editor inside an ElementHost and routes both its events and the ribbon
 * buttons to one set of async operations: new, reload, load for edit, save and delete. Each
 * operation returns early while `_surface` is null or `_busy` is set, checks permissions, and runs
 * its database work on a worker through the shared `xAccountCat` object. Back on the UI thread it
 * checks whether the form is gone, turns the result into an alert, and hands freshly copied tables
 * to the surface. `_isNew` and `_editingId` record whether the editor holds a new or an existing
 * record, and `_lookup` holds the parent options. The constructor wires the ribbon, OnLoad builds
 * the surface, OnShown checks view rights and runs the first reload, and FormClosed unhooks and
 * disposes the host.
 */
using App.Transfers.Views;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraBars;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Partner
{
    /// <summary>
    /// Account category editor shell. The editor surface is WPF, while this form keeps
    /// the event wiring, permission gates, and data object.
    /// </summary>
    public class FrmAccountCategory : FrmTmp
    {
        /// <summary>
        /// Shared data object. Each operation sets properties such as id, name, code and parent on
        /// it, then calls its query or write methods from a worker. The `_busy` check at the start
        /// of every operation keeps these runs from overlapping.
        /// </summary>
        private AccountCategory xAccountCat;
        private ClsMain xClsMain;
        /// <summary>
        /// Null until OnShown caches it. Until then the PR property asks PermissionService again on
        /// every read.
        /// </summary>
        private PermissionRecord _pr;
        private const string ThisForm = "FrmAccountCategory";

        private ElementHost _host;
        private CategoryEditor _surface;
        private DataTable _lookup;
        /// <summary>
        /// Id of the record loaded for editing. It only means something while `_isNew` is false,
        /// and ResetEditor sets it back to 0.
        /// </summary>
        private int _editingId;
        private bool _isNew = true;
        /// <summary>
        /// Set by BeginBusy and cleared by EndBusy in each operation's finally block. Any click
        /// that arrives during a run returns without doing anything.
        /// </summary>
        private bool _busy;

        private IContainer components;

        public FrmAccountCategory()
        {
            _isNew = true;
            InitializeComponent();

            // In design mode the constructor stops here, so the designer gets the bare layout with
            // no data object and no handlers.
            if (IsInDesignModeSafe())
                return;

            xAccountCat = new AccountCategory();
            xClsMain = ClsMain.Instance;

            // The ribbon buttons call the same methods as the surface events, so both paths share
            // the same guards and permission checks.
            BtnSave.ItemClick += BtnSave_ItemClick;
            BtnDelete.ItemClick += BtnDelete_ItemClick;
            BtnUpdate.ItemClick += BtnUpdate_ItemClick;
            BtnNew.ItemClick += BtnNew_ItemClick;

            // The inherited template's tree, extra-item and record-navigation buttons are hidden
            // because this form never handles them.
            BtnShowArbahItems.Visibility = BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = BarItemVisibility.Never;

            BtnFirst.Visibility = BtnPrev.Visibility = BtnNext.Visibility = BtnLast.Visibility =
                BarItemVisibility.Never;

            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;
        }

        /// <summary>
        /// Falls back to a fresh lookup until `_pr` is set in OnShown, so permission checks also
        /// work before the form is shown.
        /// </summary>
        private PermissionRecord PR => _pr ?? PermissionService.For(ThisForm);

        /// <summary>
        /// Set to the trimmed name on every save that passes validation, before the database write.
        /// It therefore holds the last submitted name even when that save later fails.
        /// </summary>
        public string xCategoryName { get; private set; }
        /// <summary>
        /// Becomes true once an insert has been written. It is set on both the normal path and the
        /// exception path of SaveAsync, so callers see the addition even if the reload after it
        /// threw.
        /// </summary>
        public bool IsAdded { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsInDesignModeSafe())
                return;
            // Its result is not checked here. When the surface fails, `_surface` stays null,
            // OnShown then skips all its work, and a Close is already queued.
            EnsureSurface();
        }

        /// <summary>
        /// Creates the editor, subscribes its six events, clears PnlMain through FormKit and adds
        /// the host. On failure it logs, shows an error dialog and closes through BeginInvoke, so
        /// Close runs after the current load handler has returned.
        /// </summary>
        private bool EnsureSurface()
        {
            try
            {
                _surface = new CategoryEditor();
                _surface.NewRequested += BtnNew_Click;
                _surface.SaveRequested += BtnSave_Click;
                _surface.DeleteRequested += BtnDelete_Click;
                _surface.ReloadRequested += BtnReload_Click;
                _surface.HelpRequested += ShowComingSoon;
                _surface.EditRequested += RequestEdit;

                _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
                FormKit.ClearDisposingWithForm(this, PnlMain);
                PnlMain.Controls.Add(_host);

                // Subscribed only after the host has been added, so the cleanup below runs only
                // for a surface that was fully set up.
                FormClosed += OnSurfaceFormClosed;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.HQ(),
                    ThisForm, null, "Account categories: WPF surface bootstrap", null, null, null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "Account categories",
                    "This screen's on-screen editor could not start. No data changes were made.",
                    "Try again. If it keeps happening, contact your support representative.", ex);

                _surface = null;
                BeginInvoke((Action)Close);
                return false;
            }
        }

        /// <summary>
        /// Detaches the same six handlers EnsureSurface attached, and empties the host's Child
        /// before disposing it. Setting `_surface` to null is what makes pending async
        /// continuations take their `_surface == null` early return.
        /// </summary>
        private void OnSurfaceFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.NewRequested -= BtnNew_Click;
                _surface.SaveRequested -= BtnSave_Click;
                _surface.DeleteRequested -= BtnDelete_Click;
                _surface.ReloadRequested -= BtnReload_Click;
                _surface.HelpRequested -= ShowComingSoon;
                _surface.EditRequested -= RequestEdit;
            }

            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            _surface = null;
        }

        // ------------------------------------------------------------------
        //  WPF surface wiring. Long database work stays in Task.Run; UI state is restored
        //  in finally blocks so connection and query faults do not leave stale data behind.
        // ------------------------------------------------------------------
        private void BtnNew_Click()
        {
            New();
        }

        /// <summary>
        /// These handlers are async void so they fit the surface's parameterless events. The
        /// awaited methods show their own error dialogs.
        /// </summary>
        private async void BtnSave_Click()
        {
            await SaveAsync();
        }

        private async void BtnDelete_Click()
        {
            await DeleteSelectedRowAsync();
        }

        private async void BtnReload_Click()
        {
            // Passes the id of the selected row so the reload can keep it selected. The id is 0
            // when nothing is selected.
            await ReloadAsync(SelectedCategoryId());
        }

        /// <summary>
        /// The surface supplies the id. LoadForEditAsync ignores any id of 0 or less.
        /// </summary>
        private async void RequestEdit(int id)
        {
            await LoadForEditAsync(id);
        }

        /// <summary>
        /// The order matters: check view rights first, then cache permissions, apply them to the
        /// buttons and surface, load the data, and only then focus the name field.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A null `_surface` means the surface bootstrap failed and a Close is already pending.
            if (IsInDesignModeSafe() || _surface == null)
                return;

            // Without view rights the form closes through BeginInvoke, so the close does not
            // happen inside the Shown handler itself.
            if (!PermissionUI.EnsureCanView(ThisForm, this))
            {
                BeginInvoke((Action)Close);
                return;
            }

            _pr = PermissionService.For(ThisForm);
            UpdateSurfacePermissions();
            if (_host != null && !_host.IsDisposed)
                _host.Select();
            // The first load passes keepId 0 because no row has been selected yet.
            await ReloadAsync(0);
            _surface?.FocusNameLater();
        }

        private void UpdateSurfacePermissions()
        {
            PermissionRecord pr = PR;
            // Either the add right or the edit right enables saving. The delete button is hidden
            // entirely, not just disabled, when the delete right is missing.
            bool canWrite = pr.CanAdd || pr.CanEdit;
            BtnSave.Enabled = canWrite;
            BtnDelete.Enabled = pr.CanDelete;
            BtnDelete.Visibility = pr.CanDelete ? BarItemVisibility.Always : BarItemVisibility.Never;

            // canWrite is passed for three of the surface's permission flags, and the edit and
            // delete rights are passed on their own.
            _surface?.SetPermissions(canWrite, canWrite, pr.CanEdit, pr.CanDelete, canWrite);
        }

        private int SelectedCategoryId()
        {
            DataRowView row = _surface?.SelectedRow;
            // FormKit.SafeInt is given a default of 0, so a missing row or an unreadable id both
            // come back as 0.
            return row == null ? 0 : FormKit.SafeInt(row, "acc_cat_id", 0);
        }

        /// <summary>
        /// Slot 0 is the category list and slot 1 is the parent lookup, matching the order
        /// LoadTables returns. A missing or null slot becomes an empty table, so the surface never
        /// receives null.
        /// </summary>
        private void ApplyLoadedTables(DataTable[] tables, int keepId)
        {
            DataTable loaded = tables != null && tables.Length > 0 && tables[0] != null
                ? tables[0] : new DataTable();
            _lookup = tables != null && tables.Length > 1 && tables[1] != null
                ? tables[1] : new DataTable();

            xAccountCat.Dt_Get = loaded;
            xAccountCat.Dt_Get_Lkp = _lookup;
            AddDisplayColumns(loaded);

            // The list is loaded first. keepId tells the surface which row to reselect, for
            // example the updated category's id after an edit, or 0.
            _surface.LoadTable(loaded, keepId);

            // Preserve an in-progress edit's parent across a sibling save.
            int? keepParent = _surface.ParentId;
            // While editing, the current id goes in as the second argument; a new record passes
            // null. A false result marks the parent field with an error.
            if (!_surface.LoadParentOptions(_lookup, _isNew ? (int?)null : _editingId, keepParent))
                _surface.MarkParentError(UiMessages.Cat_Q1C_f3317b46);
        }

        /// <summary>
        /// The Contains check makes a second call on the same table do nothing. The
        /// ParentDisplayPath column is added only once.
        /// </summary>
        private static void AddDisplayColumns(DataTable t)
        {
            if (t == null || t.Columns.Contains("ParentDisplayPath"))
                return;
            t.Columns.Add("ParentDisplayPath", typeof(string));
            // Rows flagged as system table accounts get the fixed root label, and all other rows
            // get an empty string.
            foreach (DataRow row in t.Rows)
                row["ParentDisplayPath"] = IsSystemTableRow(row)
                    ? "[ROOT - System Table Account]" : string.Empty;
            // Accepting changes keeps the newly filled column from making every row look modified.
            t.AcceptChanges();
        }

        /// <summary>
        /// Returns false when the column is missing, null or DBNull. Otherwise the value is
        /// converted and compared with 1, so a stored 1 or true gives true and 0 gives false.
        /// </summary>
        private static bool IsSystemTableRow(DataRow row)
        {
            if (row == null || !row.Table.Columns.Contains("IsTableAccountsName"))
                return false;
            object v = row["IsTableAccountsName"];
            return v != null && v != DBNull.Value
                && Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Puts the editor back into new-record mode. It clears the id, the errors and the text
        /// fields, rebuilds the parent options with no exclusion and no selection, and sets the
        /// title for a new record.
        /// </summary>
        private void ResetEditor()
        {
            _isNew = true;
            _editingId = 0;
            _surface.ClearFieldErrors();
            _surface.CategoryName = string.Empty;
            _surface.CodeText = string.Empty;
            _surface.LoadParentOptions(_lookup, null, null);
            _surface.SetEditorTitle(true, null);
        }

        /// <summary>
        /// Shows the load-error state on the surface when a reload could not finish. The null check
        /// covers a surface that has already been released.
        /// </summary>
        private void ReloadFailed()
        {
            _surface?.ShowLoadError(UiMessages.Cat_UqT_0dbe3f09, UiMessages.Cat_8F5_a80eae14);
        }

        /// <summary>
        /// Wraps the text as "Account categories: " + text + ".", so "x" becomes "Account
        /// categories: x.".
        /// </summary>
        private void Notify(string text)
        {
            xClsMain.ShowErrorAlert("Account categories: " + text + ".");
        }

        private void BeginBusy(string status)
        {
            _busy = true;
            _surface?.SetBusy(true, status);
        }

        private void EndBusy()
        {
            _busy = false;
            // EndBusy runs in finally blocks after awaits that can outlast the form. It always
            // clears `_busy`, but it only touches the surface while the form is still alive.
            if (_surface != null && !IsDisposed)
                _surface.SetBusy(false, null);
        }

        /// <summary>
        /// Help requests from the surface open this fixed information dialog.
        /// </summary>
        private void ShowComingSoon()
        {
            MelroliaDialogs.Info(this, UiMessages.Dlg_Idq_350d6fa1, UiMessages.Dlg_InB_2D62DF4F,
                null);
        }

        // ------------------------------------------------------------------
        //  Form-side parsing of the surface's raw text. The surface stages values; this
        //  is where the rules (code format, no self-parenting) are enforced.
        // ------------------------------------------------------------------
        private static bool TryParseCode(string text, out int code)
        {
            // Code is set to 0 first, so every rejected input leaves code at 0.
            code = 0;
            // Numbers only: "abc" or "1.5" must not slip through as code 1.
            if (string.IsNullOrWhiteSpace(text)
                || !FormKit.TryParseUserDecimal(text, out decimal num))
                return false;

            // Rejects fractions, zero, negatives and anything above int.MaxValue, so the cast
            // below cannot overflow. For example, 12.0 passes as 12, 12.5 fails, 0 fails, and
            // 2147483648 fails.
            if (num != decimal.Truncate(num) || num <= 0 || num > int.MaxValue)
                return false;

            code = (int)num;
            return true;
        }

        /// <summary>
        /// Validated outputs: the parent is optional, so a blank parent means a root category.
        /// </summary>
        private bool EditorWasValid(out int code, out int? parentId)
        {
            code = 0;
            parentId = null;
            // Errors from an earlier attempt are cleared first. The checks then run as name, code,
            // parent and stop at the first failure, so only one field error shows at a time.
            _surface.ClearFieldErrors();

            if (string.IsNullOrWhiteSpace(_surface.CategoryName))
            {
                _surface.SetNameError(UiMessages.Cat_4eG_487c20d0);
                return false;
            }

            if (!TryParseCode(_surface.CodeText, out code))
            {
                _surface.SetCodeError(UiMessages.Cat_Oci_18359ca0);
                return false;
            }

            parentId = _surface.ParentId;
            // Only a direct self-parent can be caught here, and only for an existing record.
            // Longer cycles are checked by WouldCreateCircularReference inside SaveAsync.
            if (!_isNew && parentId.HasValue && _editingId == parentId.Value)
            {
                _surface.ShowParentError(UiMessages.Cat_kJZ_2272dcf9);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a worker thread. It returns DataTable copies so the UI holds tables that later
        /// queries on xAccountCat do not replace. Slot 0 is the list and slot 1 is the lookup.
        /// </summary>
        private DataTable[] LoadTables()
        {
            xAccountCat.Data_Get();
            xAccountCat.Data_Get_Lkp();
            return new[] { xAccountCat.Dt_Get.Copy(), xAccountCat.Dt_Get_Lkp.Copy() };
        }

        private void BtnNew_ItemClick(object sender, ItemClickEventArgs e)
        {
            New();
        }

        private async void BtnSave_ItemClick(object sender, ItemClickEventArgs e)
        {
            await SaveAsync();
        }

        private async void BtnUpdate_ItemClick(object sender, ItemClickEventArgs e)
        {
            await ReloadAsync(SelectedCategoryId());
        }

        private async void BtnDelete_ItemClick(object sender, ItemClickEventArgs e)
        {
            await DeleteSelectedRowAsync();
        }

        private void New()
        {
            if (_surface == null || _busy)
                return;

            // Starting a new entry needs the add or edit right. Permissions are refreshed after
            // the reset so the buttons match the new editor state.
            if (!PR.CanAdd && !PR.CanEdit)
            {
                xClsMain.ShowValidationAlert(Messages.MessageTexts.HW());
                return;
            }

            ResetEditor();
            _surface.FocusNameLater();
            UpdateSurfacePermissions();
        }

        /// <summary>
        /// `connected` and `tables` are written on the worker and read after the await. When
        /// CheckConn fails, tables stays null and the user gets both the surface load error and an
        /// alert.
        /// </summary>
        private async Task ReloadAsync(int keepId)
        {
            if (_surface == null || _busy)
                return;

            BeginBusy(Messages.MessageTexts.Bbb());
            bool connected = false;
            DataTable[] tables = null;

            try
            {
                try
                {
                    await Task.Run(() =>
                    {
                        if (!xAccountCat.xClsDb.CheckConn())
                            return;
                        connected = true;
                        tables = LoadTables();
                    });

                    // The form may have closed during the await, and the close handler nulls
                    // `_surface`. In that case nothing is applied to the surface.
                    if (IsDisposed || _surface == null)
                        return;

                    if (!connected)
                    {
                        ReloadFailed();
                        Notify(Messages.MessageTexts.BbC());
                        return;
                    }

                    ApplyLoadedTables(tables, keepId);
                }
                catch (Exception ex)
                {
                    // The failure is logged first, and the dialog is shown only while the form is
                    // still open.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                        Messages.MessageTexts.Bbc(), ThisForm, null, Messages.MessageTexts.BbD(),
                        null, null, null, MelroliaErrorSeverity.Error);
                    if (IsDisposed || _surface == null)
                        return;

                    ReloadFailed();
                    MelroliaDialogs.ErrorFromException(this, "Account categories",
                        Messages.MessageTexts.BbD(), Messages.MessageTexts.Bbd(), ex);
                }
            }
            finally
            {
                EndBusy();
            }
        }

        private async Task LoadForEditAsync(int id)
        {
            // Ids of 0 or less are ignored. Loading a record needs the edit right, not just add.
            if (_surface == null || _busy || id <= 0)
                return;

            if (!PR.CanEdit)
            {
                xClsMain.ShowValidationAlert(Localization2.UiStrings.Gw());
                return;
            }

            BeginBusy(Messages.MessageTexts.BbE());
            bool connected = false;
            bool isSystem = false;
            DataTable record = null;
            DataTable lookup = null;

            try
            {
                try
                {
                    await Task.Run(() =>
                    {
                        if (!xAccountCat.xClsDb.CheckConn())
                            return;
                        connected = true;
                        // The system-category check runs before the record is fetched, so a system
                        // category never reaches the editor.
                        xAccountCat.AccountCatID = id;
                        if (xAccountCat.IsCategorySystem(id))
                        {
                            isSystem = true;
                            return;
                        }
                        xAccountCat.Data_Get_WithID();
                        // The record and the lookup are copied, so the UI gets its own tables back
                        // from the worker.
                        record = xAccountCat.Dt_Get_WithID.Copy();
                        xAccountCat.Data_Get_Lkp();
                        lookup = xAccountCat.Dt_Get_Lkp.Copy();
                    });

                    if (IsDisposed || _surface == null)
                        return;

                    if (!connected)
                    {
                        Notify(Messages.MessageTexts.Bbe());
                        return;
                    }

                    if (isSystem)
                    {
                        xClsMain.ShowValidationAlert(Messages.MessageTexts.BbF());
                        return;
                    }

                    // A missing row, for example a category deleted elsewhere, gives a validation
                    // alert and leaves the editor as it was.
                    if (record == null || record.Rows.Count == 0)
                    {
                        xClsMain.ShowValidationAlert(Messages.MessageTexts.Bbf());
                        return;
                    }

                    DataRow row = record.Rows[0];
                    xAccountCat.Dt_Get_WithID = record;
                    // Keeps the previous lookup when no new one came back.
                    if (lookup != null)
                        _lookup = lookup;

                    // Edit mode switches on only after every check has passed, so a rejected load
                    // never leaves `_editingId` pointing at a record that is not shown.
                    _isNew = false;
                    _editingId = id;
                    // The name is read with the current culture. The code and parent columns are
                    // read with the invariant culture.
                    string catName = Convert.ToString(row["dAcc_Cat_Name"], CultureInfo.CurrentCulture);
                    _surface.ClearFieldErrors();
                    _surface.CategoryName = catName;
                    _surface.CodeText = Convert.ToString(row[Localization2.UiStrings.DSf()],
                        CultureInfo.InvariantCulture);
                    // A DBNull parent becomes null, which marks the category as a root.
                    int? parentId = row[Localization2.UiStrings.dhy()] != DBNull.Value
                        ? Convert.ToInt32(row[Localization2.UiStrings.dhy()], CultureInfo.InvariantCulture)
                        : (int?)null;

                    // When the stored parent is not among the options, the record still loads, but
                    // the parent field is marked with an error.
                    bool parentFound = _surface.LoadParentOptions(_lookup, id, parentId);
                    _surface.SetEditorTitle(false, catName);
                    if (!parentFound)
                        _surface.MarkParentError(Messages.MessageTexts.BbG());
                    _surface.FocusNameLater();
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                        Messages.MessageTexts.Bbg(), ThisForm, null, Messages.MessageTexts.BbH(),
                        null, null, null, MelroliaErrorSeverity.Error);
                    if (IsDisposed || _surface == null)
                        return;

                    MelroliaDialogs.ErrorFromException(this, "Account categories",
                        Messages.MessageTexts.Bbh(), Localization2.UiStrings.Crg(), ex);
                }
            }
            finally
            {
                EndBusy();
            }
        }

        private async Task SaveAsync()
        {
            if (_surface == null || _busy)
                return;

            // Permission is checked twice. Here either add or edit is enough to continue; inside
            // the worker the exact right for insert or update is required.
            PermissionRecord pr = PR;
            if (!pr.CanAdd && !pr.CanEdit)
            {
                xClsMain.ShowValidationAlert(Localization2.UiStrings.JB());
                return;
            }

            if (!EditorWasValid(out int code, out int? parentId))
                return;

            // The mode and id are copied into locals before the await, so the worker uses the
            // values from the moment of the click.
            bool isNew = _isNew;
            int id = _editingId;
            xCategoryName = _surface.CategoryName.Trim();
            xAccountCat.AccountCatName = xCategoryName;
            xAccountCat.CatCode = code;
            xAccountCat.ParentCatID = parentId;
            if (!isNew)
                xAccountCat.AccountCatID = id;

            BeginBusy(isNew ? Messages.MessageTexts.Bbi() : Messages.MessageTexts.BbI());
            bool written = false;
            // Starts as Saved. The worker changes it only on an early exit, so Saved means the
            // write went through.
            SaveOutcome outcome = SaveOutcome.Saved;
            DataTable[] tables = null;

            try
            {
                try
                {
                    await Task.Run(() =>
                    {
                        if (isNew ? !pr.CanAdd : !pr.CanEdit)
                        {
                            outcome = SaveOutcome.NoPermission;
                            return;
                        }

                        if (!xAccountCat.xClsDb.CheckConn())
                        {
                            outcome = SaveOutcome.NoConnection;
                            return;
                        }

                        // Cycle checks run only when an existing record is given a parent. A new
                        // record has no descendants yet.
                        if (!isNew && parentId.HasValue && xAccountCat.WouldCreateCircularReference(id, parentId))
                        {
                            outcome = SaveOutcome.Circular;
                            return;
                        }

                        if (isNew)
                        {
                            if (xAccountCat.IsNameDup_ForInsert() || xAccountCat.IsCodeDup_ForInsert())
                            {
                                outcome = SaveOutcome.Duplicate;
                                return;
                            }
                            xAccountCat.Insert();
                        }
                        else
                        {
                            if (xAccountCat.IsNameDup_ForUpdate() || xAccountCat.IsCodeDup_ForUpdate())
                            {
                                outcome = SaveOutcome.Duplicate;
                                return;
                            }
                            // The system-category check comes after the duplicate checks, and only
                            // for updates.
                            if (xAccountCat.IsCategorySystem(id))
                            {
                                outcome = SaveOutcome.SystemCategory;
                                return;
                            }
                            xAccountCat.Update();
                        }

                        // `written` is set right after Insert or Update, so a later failure in
                        // LoadTables is known to have happened after the data was stored.
                        written = true;
                        tables = LoadTables();
                    });

                    // IsAdded is set before the disposal check, so an insert is recorded even if
                    // the form closed during the await.
                    if (written && isNew)
                        IsAdded = true;

                    if (IsDisposed || _surface == null)
                        return;

                    switch (outcome)
                    {
                        case SaveOutcome.NoPermission:
                            xClsMain.ShowValidationAlert(Localization2.UiStrings.Jd());
                            return;
                        case SaveOutcome.NoConnection:
                            Notify(Messages.MessageTexts.BbJ());
                            return;
                        case SaveOutcome.Circular:
                            _surface.ShowParentError(Messages.MessageTexts.Bbj());
                            return;
                        case SaveOutcome.Duplicate:
                            xClsMain.ShowValidationAlert(Messages.MessageTexts.BbK());
                            return;
                        case SaveOutcome.SystemCategory:
                            xClsMain.ShowValidationAlert(Messages.MessageTexts.BbF());
                            return;
                        default:
                            // After success the editor returns to new mode. The reload keeps the
                            // updated id selected, or uses 0 after an insert.
                            xClsMain.ShowAlert(isNew ? Messages.MessageTexts.BbL() : Messages.MessageTexts.Bbk());
                            ResetEditor();
                            ApplyLoadedTables(tables, isNew ? 0 : id);
                            _surface.FocusNameLater();
                            break;
                    }
                }
                catch (Exception ex) when (!written && MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    // This handler only runs before anything was written, and only for exceptions
                    // that MelroliaErrorHandling classifies as user-facing validation. They appear
                    // as a validation alert, not an error dialog.
                    xClsMain.ShowValidationAlert(MelroliaErrorHandling.ToUserFriendlyMessage(ex, null,
                        MelroliaErrorCategory.Validation));
                }
                catch (Exception ex)
                {
                    if (written && isNew)
                        IsAdded = true;

                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                        written ? Messages.MessageTexts.BbM() : Messages.MessageTexts.Bbl(), ThisForm, null,
                        written ? Messages.MessageTexts.BbN() : Messages.MessageTexts.Bbm(),
                        null, null, null, MelroliaErrorSeverity.Error);
                    if (IsDisposed || _surface == null)
                        return;

                    // When written is true the record is stored but the reload failed. The editor
                    // is therefore reset and the list is marked with a load error instead of
                    // keeping the old data.
                    if (written)
                    {
                        ResetEditor();
                        ReloadFailed();
                        MelroliaDialogs.ErrorFromException(this, "Account categories",
                            (isNew ? Messages.MessageTexts.BbO() : Messages.MessageTexts.Bbn())
                                + Messages.MessageTexts.Bbo(),
                            Messages.MessageTexts.BbP(), ex);
                    }
                    else
                    {
                        MelroliaDialogs.ErrorFromException(this, "Account categories",
                            Messages.MessageTexts.Bbp(), Localization2.UiStrings.Crg(), ex);
                    }
                }
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Delete needs the delete right, a selected row, a row not flagged as a system table, and
        /// the user's confirmation. All of these are checked on the UI thread before any database
        /// work.
        /// </summary>
        private async Task DeleteSelectedRowAsync()
        {
            if (_surface == null || _busy)
                return;

            PermissionRecord pr = PR;
            if (!pr.CanDelete)
            {
                xClsMain.ShowValidationAlert(UiMessages.AccCatDi_Q1C_2831e50c);
                return;
            }

            DataRowView selected = _surface.SelectedRow;
            if (selected == null)
            {
                xClsMain.ShowValidationAlert(UiMessages.Cat_urM_2e3e9bad);
                return;
            }

            // The id and name are read from the selected row before the confirmation, so the
            // dialog shows the name of the row that will be deleted.
            int selectedID = Convert.ToInt32(selected["acc_cat_id"], CultureInfo.InvariantCulture);
            string catName = Convert.ToString(selected["dAcc_Cat_Name"], CultureInfo.CurrentCulture);

            if (IsSystemTableRow(selected.Row))
            {
                xClsMain.ShowValidationAlert(UiMessages.Generic_Drz_9ec82565);
                return;
            }

            // Nothing is deleted unless the user confirms.
            if (!MelroliaDialogs.Confirm(this, UiMessages.Dlg_kEC_270f8649, "Delete '" + catName + "'?" + System.Environment.NewLine +  UiMessages.CloseFy_ByQn_5b465a3a,
            UiMessages.Dlg_n3y_100953af,  UiMessages.AccCatDi_qhy_5f22f715, false, true))
            {
                return;
            }

            BeginBusy(Messages.MessageTexts.BBW());
            bool deleted = false;
            bool noPermission = false;
            bool connected = false;
            bool isSystem = false;
            DataTable[] tables = null;

            try
            {
                try
                {
                    await Task.Run(() =>
                    {
                        // Inside the worker the delete right and the system flag are checked
                        // again, this time against the database through IsCategorySystem, before
                        // Delete is called.
                        if (!pr.CanDelete)
                        {
                            noPermission = true;
                            return;
                        }
                        if (!xAccountCat.xClsDb.CheckConn())
                            return;
                        connected = true;
                        if (xAccountCat.IsCategorySystem(selectedID))
                        {
                            isSystem = true;
                            return;
                        }
                        xAccountCat.AccountCatID = selectedID;
                        // Delete reports success as a bool. The tables are reloaded only when it
                        // returns true.
                        deleted = xAccountCat.Delete();
                        if (deleted)
                            tables = LoadTables();
                    });

                    if (IsDisposed || _surface == null)
                        return;

                    if (noPermission)
                    {
                        xClsMain.ShowValidationAlert(Localization2.UiStrings.Jd());
                        return;
                    }

                    if (!connected)
                    {
                        Notify(Messages.MessageTexts.BBw());
                        return;
                    }

                    if (isSystem)
                    {
                        xClsMain.ShowValidationAlert(UiMessages.Generic_Drz_9ec82565);
                        return;
                    }

                    if (!deleted)
                    {
                        xClsMain.ShowValidationAlert(Messages.MessageTexts.BBX());
                        return;
                    }

                    xClsMain.ShowAlert(UiMessages.ItmBal_N45_150ba36a);
                    // When the deleted category is the one open in the editor, the editor resets,
                    // so a later save cannot try to update the removed id.
                    if (!_isNew && _editingId == selectedID)
                        ResetEditor();
                    ApplyLoadedTables(tables, 0);
                }
                catch (UnauthorizedAccessException ex) when (!deleted)
                {
                    xClsMain.ShowValidationAlert(ex.Message);
                }
                catch (Exception ex) when (!deleted && MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    xClsMain.ShowValidationAlert(MelroliaErrorHandling.ToUserFriendlyMessage(ex,
                        Messages.MessageTexts.BBX(), MelroliaErrorCategory.Validation));
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(
                        ex, MelroliaErrorCategory.Accounting,
                        deleted ? Messages.MessageTexts.BBy() : UiMessages.Cat_MU5_cec11c4d, ThisForm, null,
                        deleted ? Messages.MessageTexts.BBz() : UiMessages.Cat_xUF_6851f838, null, null, null,
                        MelroliaErrorSeverity.Error);
                    if (IsDisposed || _surface == null)
                        return;

                    if (deleted)
                    {
                        if (!_isNew && _editingId == selectedID)
                            ResetEditor();
                        ReloadFailed();
                        MelroliaDialogs.ErrorFromException(this, "Account categories",
                            Messages.MessageTexts.BbA(), Messages.MessageTexts.Bba(), ex);
                    }
                    else
                    {
                        MelroliaDialogs.ErrorFromException(this, "Account categories",
                            UiMessages.Cat_gdK_b3cf409f,
                            UiMessages.Cat_Ken_4c4a231f, ex);
                    }
                }
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Only `components` is disposed here. The host is disposed in the FormClosed handler.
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
        /// A fixed-size, non-maximizable 1093 × 614 form whose icon is loaded from the form's
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmAccountCategory));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1093, 614);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            IconOptions.SvgImage = (DevExpress.Utils.Svg.SvgImage)resources.GetObject(Messages.MessageTexts.Hw());
            MaximizeBox = false;
            Name = "FrmAccountCategory";
            Text = "Account categories";
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Outcomes of the save worker, read back on the UI thread. Only Saved leads to the reset
        /// and the table reload.
        /// </summary>
        private enum SaveOutcome
        {
            Saved = 0,
            NoPermission = 1,
            NoConnection = 2,
            Circular = 3,
            Duplicate = 4,
            SystemCategory = 5,
        }
    }
}
