/*
 * Hosts a WPF unit-management view inside a DevExpress ribbon form, and also keeps an older
 * grid-and-textbox path for the same unit records. At runtime the constructor puts the WPF view in
 * the main panel and routes the bar buttons and the F2, F3, F5 and Escape keys to it. OnShown then
 * reads permissions, closes the form if viewing is denied, and otherwise lets the view apply
 * permissions and load its data. On the grid path each database step runs on a BackgroundWorker:
 * DoWork stores an outcome code in AppSettings2.Default.ErrType, and RunWorkerCompleted reads that
 * code back on the UI thread to show a message or rebind the grid. AppSettings2.Default.IsNew is
 * shared by the handlers and decides whether a save inserts or updates.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using App;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using Inventory;
using Localization2;
using Messages;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace RalveDor.AppForms.Partner
{
    public partial class FrmUnits : FrmTmp
    {
        /// <summary>Set by the main window when it opens this screen (the same field as the other list screens).</summary>
        public int _intFormState;
        /// <summary>
        /// Permission record cached in OnShown. It is null before the form is shown, so code must
        /// read permissions through PR rather than this field.
        /// </summary>
        private PermissionRecord _pr;
        private const string ThisForm = "FrmUnits";
        /// <summary>
        /// Edit-button column built by SetupGrid. It stays null until SetupGrid runs, and
        /// ApplyPermissionToForm checks for that.
        /// </summary>
        private GridColumn _colEdit;
        private System.Windows.Forms.Integration.ElementHost _wpfHost;
        private UnitManagementView _surface;
        /// <summary>
        /// Data object shared by every worker. UnitID and UnitName are set on the UI thread before
        /// a worker starts, and its result tables are read after the worker completes.
        /// </summary>
        private Units xUnit;
        private ClsMain xClsMain;

        /// <summary>
        /// Until OnShown caches _pr, each read asks PermissionService again, so early calls still
        /// get a real record.
        /// </summary>
        private PermissionRecord PR => _pr ?? PermissionService.For(Name);

        public FrmUnits()
        {
            InitializeComponent();

            // Inside the designer only the generated layout is built; the runtime data object, the
            // WPF host and the handlers are skipped.
            if (IsInDesignModeSafe()) return;

            xUnit = new Units();
            xClsMain = ClsMain.Instance;

            // InitializeComponent subscribed FrmUnits_Load. Removing it here stops the delayed
            // grid load from running, because the WPF view loads its own data from OnShown.
            Load -= FrmUnits_Load;

            InitWpf();

            // The standard bar buttons drive the WPF view, not the grid handlers below.
            BtnSave.ItemClick += SurfaceSave_ItemClick;
            BtnDelete.ItemClick += SurfaceDelete_ItemClick;
            BtnUpdate.ItemClick += SurfaceReload_ItemClick;
            BtnNew.ItemClick += BtnNew_ItemClick;

            // KeyPreview lets OnFormKeyDown see function keys before the focused control does.
            KeyPreview = true;
            KeyDown += OnFormKeyDown;

            // Hides template bar items this screen does not use, such as navigation and printer
            // size, along with the main menu and status bars.
            BtnShowArbahItems.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnFirst.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnLast.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnNext.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnPrev.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;

        }

        private void InitWpf()
        {
            try
            {
                // The view raises CloseRequested when it wants the hosting form closed.
                // FrmUnits_FormClosed unsubscribes it.
                _surface = new UnitManagementView();
                _surface.CloseRequested += surface_CloseRequested;

                _wpfHost = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                // The panel is cleared before the host is added, so the designer's grid layout no
                // longer shows.
                FormKit.ClearDisposingWithForm(this, PnlMain);
                PnlMain.Controls.Add(_wpfHost);

                // Subscribed only after the host is built, so cleanup is hooked only when there is
                // something to release.
                FormClosed += FrmUnits_FormClosed;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported but does not stop the form. The
                // null-conditional calls on _surface elsewhere cover a view that was never
                // created.
                MelroliaErrorHandling.TryLogException(ex, category: MelroliaErrorCategory.Ui, sourceContext: $"{ThisForm}.InitWpf", formName: Name, activeRecordId: null, recommendedAction: $"{ThisForm}.InitWpf failed.", tableName: null, operationCode: null, customerId: null, severity: MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert($"{ThisForm}.InitWpf failed.");
            }
        }

        private void surface_CloseRequested()
        {
            Close();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Permissions are fetched once here. Every later PR read uses this record.
            _pr = PermissionService.For(Name);
            ApplyPermissionToForm();
            // When viewing is denied the form warns and closes before the view loads any data.
            if (!PR.CanView)
            {
                MelroliaDialogs.Warn((Form)this, $"{ThisForm}.warning.view_noaccess", "لا تملك صلاحية عرض هذه الشاشة.");
                Close();
                return;
            }

            _surface?.ApplyPermissions();
            _surface?.RefreshData();
        }

        private void ApplyPermissionToForm()
        {
            BtnNew.Enabled = PR.CanAdd;
            // Save stays enabled when either adding or editing is allowed. Which of the two
            // applies is checked again at save time.
            BtnSave.Enabled = PR.CanAdd || PR.CanEdit;
            BtnDelete.Enabled = PR.CanDelete;

            bool save = PR.CanAdd || PR.CanEdit;
            // Read-only unless the user may add or edit, so a view-only user cannot type a name.
            TxtUnitName.Properties.ReadOnly = !save;

            // Skipped while _colEdit is null, that is, before SetupGrid has built the column.
            if (Gc.MainView is DevExpress.XtraGrid.Views.Grid.GridView gv && _colEdit != null)
            {
                _colEdit.Visible = PR.CanEdit;
                _colEdit.OptionsColumn.AllowEdit = PR.CanEdit;
                _colEdit.OptionsColumn.ReadOnly = !PR.CanEdit;
            }
        }

        private void SaveUnit_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // IsNew picks the permission to check. A new record needs CanAdd and an existing one
            // needs CanEdit.
            if (AppSettings2.Default.IsNew && !PR.CanAdd)
            {
                xClsMain.ShowValidationAlert(UiStrings.Gv());
                return;
            }
            if (!AppSettings2.Default.IsNew && !PR.CanEdit)
            {
                xClsMain.ShowValidationAlert(UiStrings.Gw());
                return;
            }
            // A blank or whitespace-only name turns the caption red and puts a message in it. The
            // caption is reset on the next valid save or when text is typed.
            if (string.IsNullOrWhiteSpace(TxtUnitName.Text))
            {
                LycName.AppearanceItemCaption.ForeColor = Color.Red;
                LycName.Text = MessageTexts.Io();
                TxtUnitName.Focus();
                return;
            }
            LycName.AppearanceItemCaption.ForeColor = Color.Black;
            LycName.Text = UiStrings.GnQ();
            // The name is trimmed before it is stored. For example, "  kg " is saved as "kg".
            xUnit.UnitName = TxtUnitName.Text.Trim();
            BgwSave.RunWorkerAsync();
        }

        private void ReloadUnits_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            BgwLoad.RunWorkerAsync();
        }

        private void TxtUnitName_EditValueChanged(object sender, EventArgs e)
        {
            // Only clears the error state. Emptying the box again does not turn the caption red;
            // that happens at save time.
            if (!string.IsNullOrWhiteSpace(TxtUnitName.Text))
            {
                LycName.AppearanceItemCaption.ForeColor = Color.Black;
                LycName.Text = UiStrings.GnQ();
            }
        }

        private void BtnNw_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (!PR.CanAdd)
            {
                xClsMain.ShowValidationAlert(UiStrings.Gv());
                return;
            }
            // Marks the next save as an insert. Clearing the box keeps a previously loaded name
            // from being saved under a new record.
            AppSettings2.Default.IsNew = true;
            TxtUnitName.Text = string.Empty;
            TxtUnitName.Focus();
        }

        private void SetupGrid()
        {
            GridView gv = Gc.MainView as GridView;
            if (gv == null) return;

            gv.ColumnPanelRowHeight = 26;
            gv.RowHeight = 26;
            // Clearing first means a repeated call rebuilds the columns instead of adding
            // duplicates.
            gv.Columns.Clear();
            gv.Columns.AddRange(new GridColumn[]
            {
                new GridColumn { FieldName = UiStrings.boR(), Caption = MessageTexts.hK(), Visible = false },
                new GridColumn { FieldName = UiStrings.ItemNameField(), Caption = UiStrings.GnQ(), Visible = true, VisibleIndex = 0 }
            });

            RepositoryItemButtonEdit editButton = new RepositoryItemButtonEdit { TextEditStyle = TextEditStyles.DisableTextEditor };
            editButton.Buttons[0].Kind = ButtonPredefines.Glyph;
            editButton.Buttons[0].ImageOptions.Image = ImageResources.icons8_edit_row_16;
            // Clicking the row's edit button loads that unit by ID into the textbox and switches
            // later saves to update mode.
            editButton.ButtonClick += (s, args) =>
            {
                if (!PR.CanEdit)
                {
                    xClsMain.ShowValidationAlert(UiStrings.Gw());
                    return;
                }
                // -1 means no row is focused, so there is no ID to read.
                if (gv.FocusedRowHandle == -1)
                {
                    xClsMain.ShowErrorAlert(UiStrings.loj());
                    return;
                }
                if (gv.GetFocusedRow() is DataRowView row)
                {
                    // The ID comes from the hidden first column of the focused row.
                    xUnit.UnitID = Convert.ToInt32(row[UiStrings.boR()]);
                    AppSettings2.Default.IsNew = false;
                    // The IsBusy check prevents a second RunWorkerAsync while a load is running,
                    // which BackgroundWorker would reject.
                    if (!BgwEdit.IsBusy)
                        BgwEdit.RunWorkerAsync();
                }
            };

            _colEdit = new GridColumn
            {
                Caption = UiStrings.aLY(),
                ColumnEdit = editButton,
                Visible = true,
                VisibleIndex = 1,
                Width = 30,
                OptionsColumn = { AllowEdit = true, ReadOnly = false }
            };
            gv.Columns.Add(_colEdit);
            Gc.RepositoryItems.Add(editButton);

            // Every column except the edit-button column is locked, so cells cannot be edited in
            // place.
            foreach (GridColumn column in gv.Columns)
            {
                if (column != _colEdit)
                {
                    column.OptionsColumn.AllowEdit = false;
                    column.OptionsColumn.ReadOnly = true;
                }
            }

            // Applied only if permissions are already cached. Otherwise ApplyPermissionToForm sets
            // the column once they are.
            if (_pr != null)
            {
                _colEdit.Visible = PR.CanEdit;
                _colEdit.OptionsColumn.AllowEdit = PR.CanEdit;
                _colEdit.OptionsColumn.ReadOnly = !PR.CanEdit;
            }

            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gv);
            gv.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gv.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            ArabicReportLayoutHelper.ApplyGridLayout(gv);
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gv);
            ArabicReportLayoutHelper.ApplyGridLayout(gv);
        }

        private void FrmUnits_Load(object sender, EventArgs e)
        {
            MelroliaUiPerformanceHelper.RunDelayed(this, MessageTexts.IP(), LoadUnitsIfIdle, 500, 700);
        }

        private void BgwLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xUnit.xClsDb.CheckConn())
                {
                    // Load outcome codes: 0 loaded, 1 no database connection, 2 exception logged.
                    AppSettings2.Default.ErrType = 1;
                    return;
                }
                using (MelroliaPerformanceScope.Begin(MessageTexts.Ip(), 500))
                {
                    // Fills xUnit.Dt_Get. The completed handler binds that table to the grid.
                    xUnit.Data_Get();
                }
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, category: MelroliaErrorCategory.Business, sourceContext: MessageTexts.IQ(), formName: Name, activeRecordId: null, recommendedAction: MessageTexts.Iq(), tableName: null, operationCode: null, customerId: null, severity: MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 2;
            }
        }

        private void BgwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    // After a reload nothing is selected for editing, so the next save inserts.
                    AppSettings2.Default.IsNew = true;
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xUnit.Dt_Get, MessageTexts.IR());
                    return;
                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.EdA());
                    return;
                case 2:
                    xClsMain.ShowErrorAlert(UiStrings.Eda());
                    return;
                default:
                    return;
            }
        }

        private void BgwSave_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xUnit.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }
                // Both branches check duplicates first and use code 3 to skip the write when a
                // duplicate is found.
                if (AppSettings2.Default.IsNew)
                {
                    if (xUnit.IsDuplicateForInsert())
                    {
                        AppSettings2.Default.ErrType = 3;
                        return;
                    }
                    xUnit.Insert();
                    // IsNew is left set so the completed handler can choose between the added and
                    // the updated message.
                    AppSettings2.Default.IsNew = true;
                }
                else
                {
                    if (xUnit.IsDuplicateForUpdate())
                    {
                        AppSettings2.Default.ErrType = 3;
                        return;
                    }
                    xUnit.Update();
                    AppSettings2.Default.IsNew = false;
                }
                // The list is reloaded on the worker thread so the completed handler can rebind
                // without another database call.
                xUnit.Data_Get();
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // For validation errors the exception message travels in e.Result, and code 4
                // tells the completed handler to show it.
                e.Result = ex.Message;
                AppSettings2.Default.ErrType = 4;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, category: MelroliaErrorCategory.Business, sourceContext: MessageTexts.Ir(), formName: Name, activeRecordId: null, recommendedAction: MessageTexts.IS(), tableName: null, operationCode: null, customerId: null, severity: MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 2;
            }
        }

        private void BgwSave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    // Success shows a message that depends on IsNew, rebinds the refreshed list,
                    // and empties the box for the next entry.
                    xClsMain.ShowAlert(AppSettings2.Default.IsNew ? MessageTexts.IT() : MessageTexts.Is());
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xUnit.Dt_Get, MessageTexts.IR());
                    TxtUnitName.Text = string.Empty;
                    TxtUnitName.Focus();
                    return;
                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.EdA());
                    return;
                case 2:
                    xClsMain.ShowErrorAlert(UiStrings.Gnb());
                    return;
                case 3:
                    xClsMain.ShowValidationAlert(MessageTexts.It());
                    return;
                case 4:
                    xClsMain.ShowValidationAlert(Convert.ToString(e.Result));
                    return;
                default:
                    return;
            }
        }

        private void BgwEdit_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xUnit.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }
                xUnit.Data_Get_WithID();
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, category: MelroliaErrorCategory.Business, sourceContext: MessageTexts.IU(), formName: Name, activeRecordId: null, recommendedAction: MessageTexts.Iu(), tableName: null, operationCode: null, customerId: null, severity: MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 2;
            }
        }

        private void BgwEdit_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An error code or an empty result both lead to the same error alert. Only a found row
            // fills the textbox from its name column.
            if (AppSettings2.Default.ErrType == 0 && xUnit.Dt_Get_WithID.Rows.Count > 0)
            {
                TxtUnitName.Text = xUnit.Dt_Get_WithID.Rows[0][UiStrings.ItemNameField()].ToString();
                AppSettings2.Default.IsNew = false;
                return;
            }
            xClsMain.ShowErrorAlert(MessageTexts.IV());
        }

        private void DeleteUnit_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (!PR.CanDelete)
            {
                xClsMain.ShowValidationAlert(UiStrings.HL());
                return;
            }
            GridView view = Gc.MainView as GridView;
            if (view != null && view.FocusedRowHandle >= 0)
            {
                DataRowView row = view.GetFocusedRow() as DataRowView;
                if (row == null) return;

                int unitId = Convert.ToInt32(row[UiStrings.boR()]);
                string unitName = row[UiStrings.ItemNameField()].ToString();
                if (MelroliaDialogs.Confirm(this, MessageTexts.Iv(), MessageTexts.IW() + unitName + MessageTexts.Iw(), UiStrings.HY(), UiStrings.EnA(), false, true))
                {
                    xUnit.UnitID = unitId;
                    BgwDelete.RunWorkerAsync();
                }
            }
            else
            {
                xClsMain.ShowErrorAlert(MessageTexts.ht());
            }
        }

        private void BgwDelete_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xUnit.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;
                    return;
                }
                bool deleted = xUnit.Delete();
                // Delete codes differ from save: 2 means Delete returned false, and 3 (below)
                // means an exception was thrown.
                AppSettings2.Default.ErrType = (sbyte)(deleted ? 0 : 2);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, category: MelroliaErrorCategory.Business, sourceContext: MessageTexts.IX(), formName: Name, activeRecordId: null, recommendedAction: MessageTexts.Ix(), tableName: null, operationCode: null, customerId: null, severity: MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 3;
            }
        }

        private void BgwDelete_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    xClsMain.ShowAlert(MessageTexts.IY());
                    // On success the list reloads here on the UI thread, not in the worker as
                    // after a save.
                    xUnit.Data_Get();
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xUnit.Dt_Get, MessageTexts.IR());
                    return;
                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.GnB());
                    return;
                // Codes 2 and 3 both fall through to the same error message.
                default:
                    xClsMain.ShowErrorAlert(UiStrings.EdL());
                    return;
            }
        }

        /// <summary>
        /// Bar buttons and function keys call the same view methods, so both entry points behave
        /// alike.
        /// </summary>
        private void SurfaceSave_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => _surface?.SaveRecord();
        private void SurfaceDelete_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => _surface?.DeleteRecord();
        private void SurfaceReload_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => _surface?.RefreshData();
        private void BtnNew_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => _surface?.NewRecord();

        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            // Any modifier skips handling, so combinations such as Ctrl+F5 pass through unchanged.
            if (e.Control || e.Alt || e.Shift) return;
            if (e.KeyCode == Keys.F3)
            {
                _surface?.SaveRecord();
                e.Handled = true;
                // SuppressKeyPress also stops the key from reaching the focused control.
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.F2)
            {
                _surface?.NewRecord();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.F5)
            {
                _surface?.RefreshData();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void FrmUnits_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
                _surface.CloseRequested -= surface_CloseRequested;
            if (_wpfHost != null)
            {
                // The WPF child is detached before the host is disposed, and the field is nulled
                // so the cleanup runs only once.
                _wpfHost.Child = null;
                _wpfHost.Dispose();
                _wpfHost = null;
            }
        }

        private void LoadUnitsIfIdle()
        {
            // The IsBusy guard keeps a delayed start from overlapping a load that is already
            // running.
            if (!BgwLoad.IsBusy)
                BgwLoad.RunWorkerAsync();
        }
    }
}
