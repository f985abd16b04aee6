/*
 * Runs the store-management screen. Most of the work is handed to an embedded WPF StoreEditorView
 * in PnlMain, and the base toolbar's Save, Delete, Update and New buttons plus a plain Enter are
 * forwarded to it. Permissions are read in OnShown and gate both that view and the WinForms
 * editors. A second path works through the DevExpress grid and text editors using four
 * BackgroundWorkers around one shared Stores object. Each DoWork reports its outcome through
 * AppSettings2.Default.ErrType, and the matching RunWorkerCompleted switches on that value.
 * AppSettings2.Default.IsNew decides whether a save inserts or updates, so the UI thread must fill
 * xStore before it starts a worker.
 */
using DevExpress.XtraEditors.Controls;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using System.Data;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;
using System.Windows.Forms.Integration;
using WinFormsBrush = System.Drawing.Brush;
using WinFormsColor = System.Drawing.Color;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsFont = System.Drawing.Font;

namespace RalveDor.AppForms.Partner
{
    public partial class FrmStore : FrmTmp
    {
        /// <summary>Set by the main window when it opens this screen (the same field as the other list screens).</summary>
        public int _intFormState;
        /// <summary>
        /// Permission record cached by OnShown; it is null until the form is first shown.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// While _pr is still null, each access does a fresh PermissionService lookup, so handlers
        /// reached before OnShown still get current rights.
        /// </summary>
        private PermissionRecord PR => _pr ?? PermissionService.For(ThisForm);
        private const string ThisForm = "FrmStore";
        /// <summary>
        /// Edit-button column built by SetupGrid; it stays null until that runs, and
        /// ApplyPermissions skips the column while it is null.
        /// </summary>
        private DevExpress.XtraGrid.Columns.GridColumn _colEdit;

        private ElementHost _wpfHost;
        /// <summary>
        /// Stays null if the view's constructor throws inside InitWpfSurface, which is why every
        /// call on it goes through ?.
        /// </summary>
        private Inventory.StoreEditorView _surface;

        /// <summary>
        /// Shared between the UI thread and the background workers. Handlers write StoreID or the
        /// field values into it before starting a worker, and the completed handlers read Dt_Get or
        /// Dt_Get_WithID back from it.
        /// </summary>
        Stores xStore;
        ClsMain xClsMain;

        public FrmStore()
        {
            InitializeComponent();
            // In the designer, construction stops after InitializeComponent, so no data objects,
            // WPF host or extra handlers are created there.
            if (IsInDesignModeSafe())
                return;
            xStore = new Stores();
            xClsMain = ClsMain.Instance;

            // The Load handler is detached, so the deferred grid load in FrmStore_Load never
            // starts; the list comes from the embedded surface through RefreshData in OnShown.
            this.Load -= FrmStore_Load;
            InitWpfSurface();

            // The base form's toolbar buttons are routed to the embedded view rather than to the
            // background-worker handlers in this class.
            BtnSave.ItemClick += SurfaceSave_ItemClick;
            BtnDelete.ItemClick += SurfaceDelete_ItemClick;
            BtnUpdate.ItemClick += SurfaceReload_ItemClick;
            BtnNew.ItemClick += SurfaceNew_ItemClick;

            // KeyPreview makes the form receive KeyDown before the focused WinForms control does,
            // which FrmStore_KeyDown relies on.
            KeyPreview = true;
            KeyDown += FrmStore_KeyDown;

            // Hides the base form's navigation buttons, the printer-size lookup and the other
            // listed toolbar items, along with the main menu and status bars.
            BtnShowArbahItems.Visibility = BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = BarItemVisibility.Never;
            BtnFirst.Visibility = BarItemVisibility.Never;
            BtnLast.Visibility = BarItemVisibility.Never;
            BtnNext.Visibility = BarItemVisibility.Never;
            BtnPrev.Visibility = BarItemVisibility.Never;
            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;
        }

        private void InitWpfSurface()
        {
            try
            {
                // The view is created first. If anything in this block throws, the error is logged
                // and an alert shown, but the form stays open with whatever PnlMain then holds.
                _surface = new Inventory.StoreEditorView();
                _surface.CloseRequested += Surface_CloseRequested;
                _wpfHost = new ElementHost { Dock = WinFormsDockStyle.Fill, Child = _surface };
                // FormKit.ClearDisposingWithForm runs on PnlMain before the host is added; in the
                // designer that panel holds layoutControl1 with the grid and text editors.
                FormKit.ClearDisposingWithForm(this, PnlMain);
                PnlMain.Controls.Add(_wpfHost);
                // FormClosed is subscribed only when every step above succeeded, so the host
                // cleanup there runs only for a surface that was fully set up.
                FormClosed += FrmStore_FormClosed;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Ui, "FrmStore.InitWpfSurface", ThisForm, null, "RalveDor.AppForms.Partner.FrmStore.Business", null, null, null, Models.DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert("RalveDor.AppForms.Partner.FrmStore.Business");
            }
        }

        /// <summary>
        /// Lets the embedded view close this form; the subscription is removed again in
        /// FrmStore_FormClosed.
        /// </summary>
        private void Surface_CloseRequested()
        {
            Close();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Permissions are reread on every show and cached in _pr before any control is enabled
            // or disabled.
            _pr = PermissionService.For(ThisForm);
            ApplyPermissions();
            // Without view rights the form closes before the surface is asked to apply permissions
            // or load data, so no store list is fetched.
            if (!PR.CanView)
            {
                MessageBox.Show(this, MelroliaPermissionText.NoPermissionToOpenScreen, MelroliaPermissionText.PermissionDeniedTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            _surface?.ApplyPermissions();
            _surface?.RefreshData();
        }

        private void ApplyPermissions()
        {
            BtnNew.Enabled = PR.CanAdd;
            // Save needs either add or edit rights because the save path handles both insert and
            // update. The editors turn read-only, and the default-store check box is disabled,
            // only when the user has neither right.
            BtnSave.Enabled = PR.CanAdd || PR.CanEdit;
            BtnDelete.Enabled = PR.CanDelete;
            var edit = PR.CanAdd || PR.CanEdit;
            TxtStoreName.Properties.ReadOnly = !edit;
            TxtStroeAddress.Properties.ReadOnly = !edit;
            TxtStorePhone.Properties.ReadOnly = !edit;
            TxtStoreKeeperName.Properties.ReadOnly = !edit;
            ChDefultStore.Enabled = edit;
            // Runs only after SetupGrid has created _colEdit. Without edit rights the edit column
            // is hidden as well as locked.
            if (Gc.MainView is GridView && _colEdit != null)
            {
                _colEdit.Visible = PR.CanEdit;
                _colEdit.OptionsColumn.AllowEdit = PR.CanEdit;
                _colEdit.OptionsColumn.ReadOnly = !PR.CanEdit;
            }
        }

        private void TxtStoreName_EditValueChanged(object sender, System.EventArgs e)
        {
            // Undoes the red error caption set by BtnFakeSave_ItemClick as soon as the name holds
            // non-whitespace text; clearing the name again does not turn the caption red.
            if (!string.IsNullOrWhiteSpace(TxtStoreName.Text))
            {
                LycName.AppearanceItemCaption.ForeColor = WinFormsColor.Black;
                LycName.Text = "إسم المخزن:";
            }
        }

        private void BtnFakeSave_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The right required depends on the shared IsNew flag: add rights for a new store,
            // edit rights when a loaded store is being updated.
            if (global::App.AppSettings2.Default.IsNew && !PR.CanAdd) { xClsMain.ShowValidationAlert(MelroliaPermissionText.NoAddPermission); return; }
            if (!global::App.AppSettings2.Default.IsNew && !PR.CanEdit) { xClsMain.ShowValidationAlert(MelroliaPermissionText.NoEditPermission); return; }

            // التحقق من صحة البيانات
            if (string.IsNullOrWhiteSpace(TxtStoreName.Text))
            {
                // A name made only of spaces counts as empty. The caption turns red with a hint,
                // focus moves to the name box, and nothing is saved.
                LycName.AppearanceItemCaption.ForeColor = WinFormsColor.Red;
                LycName.Text = "إسم المخزن: ▬ (من فضلك أدخل اسم المخزن)";
                TxtStoreName.Focus();
                return;
            }
            else
            {
                LycName.AppearanceItemCaption.ForeColor = WinFormsColor.Black;
                LycName.Text = "إسم المخزن:";
            }

            // تعبئة البيانات
            xStore.StoreName = TxtStoreName.Text.Trim();
            // Every field is trimmed before being copied into xStore; BgwSave then reads the
            // values from there on the worker thread.
            xStore.StoreAddress = TxtStroeAddress.Text.Trim();
            xStore.StoreKeeperName = TxtStoreKeeperName.Text.Trim();
            xStore.Phone = TxtStorePhone.Text.Trim();
            xStore.IsDefault = ChDefultStore.Checked;

            BgwSave.RunWorkerAsync();
        }



        private void ReloadStores_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Reloads the full store list on a worker; on success the completed handler rebinds
            // the grid and puts the screen back in add mode.
            BgwLoad.RunWorkerAsync();
        }

        private void BtnNw_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (!PR.CanAdd) { xClsMain.ShowValidationAlert(MelroliaPermissionText.NoAddPermission); return; }
            // Switches to add mode by setting the shared IsNew flag and clearing every editor, so
            // the next save inserts a new store instead of updating the last loaded one.
            global::App.AppSettings2.Default.IsNew = true;
            TxtStoreName.Text = string.Empty;
            TxtStroeAddress.Text = string.Empty;
            TxtStorePhone.Text = string.Empty;
            ChDefultStore.Checked = false;
            TxtStoreKeeperName.Text = string.Empty;
            TxtStoreName.Focus();
        }
        private void DeleteStore_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (!PR.CanDelete) { xClsMain.ShowValidationAlert(MelroliaPermissionText.NoDeletePermission); return; }
            // FocusedRowHandle >= 0 limits the action to data rows. DevExpress gives group rows
            // and the new-item row negative handles, and having no focused row also falls to the
            // else branch.
            if (Gc.MainView is DevExpress.XtraGrid.Views.Grid.GridView xgrid && xgrid.FocusedRowHandle >= 0)
            {
                var rowView = xgrid.GetFocusedRow() as System.Data.DataRowView;
                if (rowView == null) return;
                // Col1 holds the store ID and Col2 the name, the same field names that SetupGrid
                // binds.
                int Store_ID = Convert.ToInt32(rowView["Col1"]);
                string StoreName = rowView["Col2"].ToString();
                var result = MessageBox.Show($"هل أنت متأكد من حذف المخزن '{StoreName}'؟", "تأكيد الحذف", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    xStore.StoreID = Store_ID;
                    // After a confirmed delete the screen is put in add mode and the name cleared,
                    // so a later save cannot update the removed store.
                    global::App.AppSettings2.Default.IsNew = true;
                    TxtStoreName.Text = string.Empty;
                    BgwDelete.RunWorkerAsync();
                }
            }
            else
            {
                xClsMain.ShowValidationAlert("الرجاء اختيار سجل من الجدول أولاً.");
            }
        }

        private void SetupGrid()
        {
            var gridView = Gc.MainView as DevExpress.XtraGrid.Views.Grid.GridView;
            if (gridView == null) return;

            gridView.ColumnPanelRowHeight = 26;
            gridView.RowHeight = 26;
            // Columns are rebuilt from scratch on each call. Fields Col1 to Col6 match those read
            // back in BgwEdit_RunWorkerCompleted, with Col1 kept hidden as the ID.
            gridView.Columns.Clear();
            gridView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
            {
                new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Col1", Caption = "ID", Visible = false },
                new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Col2", Caption = "الاسم", Visible = true,VisibleIndex=0 ,  },
                new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Col3", Caption = "العنوان", Visible = true,VisibleIndex=1  },
                new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Col4", Caption = "الصراف", Visible = true,VisibleIndex=2  },
                new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Col5", Caption = "الهاتف", Visible = true,VisibleIndex=3  },
                new DevExpress.XtraGrid.Columns.GridColumn { FieldName = "Col6", Caption = "افتراضي", Visible = true,VisibleIndex=4  }
            });

            // إضافة زر التعديل
            var btnEdit = new RepositoryItemButtonEdit();
            // Text editing is disabled so the cell acts only as a glyph button.
            btnEdit.TextEditStyle = TextEditStyles.DisableTextEditor;
            btnEdit.Buttons[0].Kind = ButtonPredefines.Glyph;
            btnEdit.Buttons[0].ImageOptions.Image = global::App.ImageResources.icons8_edit_row_16;
            btnEdit.ButtonClick += (f, g) =>
            {
                if (!PR.CanEdit) { xClsMain.ShowValidationAlert(MelroliaPermissionText.NoEditPermission); return; }
                // A handle of -1 means no row is focused. Otherwise the row is read as a
                // DataRowView, which holds while the grid is bound to a DataTable such as Dt_Get.
                if (gridView.FocusedRowHandle == -1)
                {
                    xClsMain.ShowValidationAlert("من فضلك إختار السجل المراد تعديله");
                    return;
                }

                var row = gridView.GetFocusedRow() as System.Data.DataRowView;

                if (row != null)
                {
                    int storeID = Convert.ToInt32(row["Col1"]);
                    xStore.StoreID = storeID;
                    // Setting IsNew to false before the load makes the next save an update of
                    // storeID. The IsBusy check avoids starting BgwEdit while it is still running,
                    // which BackgroundWorker rejects.
                    global::App.AppSettings2.Default.IsNew = false;

                    if (!BgwEdit.IsBusy)
                        BgwEdit.RunWorkerAsync();
                }
            };
            _colEdit = new DevExpress.XtraGrid.Columns.GridColumn
            {
                Name = "Col7_Edit",
                Caption = "تعديل",
                ColumnEdit = btnEdit,
                Visible = true,
                VisibleIndex = 5,
                Width = 30
            };
           
            gridView.Columns.Add(_colEdit);
            // The repository item is registered on the grid control as well as being assigned to
            // the column.
            Gc.RepositoryItems.Add(btnEdit);
            // Every column except the edit button is made read-only, so the grid serves only to
            // pick a store.
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridView.Columns)
            {
                if (col != _colEdit)
                {
                    col.OptionsColumn.AllowEdit = false;
                    col.OptionsColumn.ReadOnly = true;
                }
            }
            // Rights are applied here only when OnShown has already cached them; otherwise
            // ApplyPermissions sets this column when the form is shown.
            if (_pr != null)
            {
                _colEdit.Visible = PR.CanEdit;
                _colEdit.OptionsColumn.AllowEdit = PR.CanEdit;
                _colEdit.OptionsColumn.ReadOnly = !PR.CanEdit;
            }
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gridView);
            gridView.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gridView.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            ArabicReportLayoutHelper.ApplyGridLayout(gridView);
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gridView);
            ArabicReportLayoutHelper.ApplyGridLayout(gridView);
        }


        private void FrmStore_Load(object sender, System.EventArgs e)
        {
            // Defers the first grid load by 500 ms through BeginInitialDataLoadSafe, passing 700
            // ms to the helper as its slow-run threshold.
            MelroliaUiPerformanceHelper.RunDelayed(this, "base-form-deferred-initial-load", BeginInitialDataLoadSafe, delayMs: 500, slowThresholdMs: 700);
        }

        private void BgwLoad_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // ErrType is the only channel from this worker to its completed handler: 1 for no
                // connection, 0 for success, 2 for an exception. The fetched table stays in
                // xStore.Dt_Get.
                if (!xStore.xClsDb.CheckConn())
                {
                    global::App.AppSettings2.Default.ErrType = 1;
                    return;
                }
                using (MelroliaPerformanceScope.Begin("FrmStore.Load.Data_Get", 500))
                {
                xStore.Data_Get();
                }
                global::App.AppSettings2.Default.ErrType = 0; // نجاح
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Business, "FrmStore.BgwLoad_DoWork", ThisForm, null, "RalveDor.AppForms.Partner.FrmStore.Business", null, null, null, Models.DaqiqErrorSeverity.Error);
                global::App.AppSettings2.Default.ErrType = 2; // خطأ في قاعدة البيانات
            }
        }

        private void BgwLoad_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 1:
                    // مشكلة في الاتصال بقاعدة البيانات
                    xClsMain.ShowErrorAlert(ClsMain.ServerdisconnectMessage);
                    break;

                // On success the screen returns to add mode before the new Dt_Get is bound.
                // ErrType values other than 0, 1 and 2 show nothing.
                case 0:
                    // تحميل البيانات بنجاح
                    global::App.AppSettings2.Default.IsNew = true; // وضع الشاشة في وضع الإضافة
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xStore.Dt_Get, "FrmStore.StoresGrid");
                    break;

                case 2:
                    // خطأ عام في قاعدة البيانات
                    xClsMain.ShowErrorAlert(ClsMain.DatabaseErrorMessage);
                    break;
            }
        }


        private void BgwSave_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                if (!xStore.xClsDb.CheckConn())
                {
                    global::App.AppSettings2.Default.ErrType = 1;
                    return;
                }
                // IsNew picks the path: insert after IsDuplicateForInsert, or update after
                // IsDuplicateForUpdate. Either duplicate result sets ErrType 3 and writes nothing.
                if (global::App.AppSettings2.Default.IsNew)
                {
                    if (xStore.IsDuplicateForInsert())
                    {
                        global::App.AppSettings2.Default.ErrType = 3;
                        return;
                    }

                    xStore.Insert();
                    global::App.AppSettings2.Default.IsNew = true;
                }
                else
                {
                    if (xStore.IsDuplicateForUpdate())
                    {
                        global::App.AppSettings2.Default.ErrType = 3;
                        return;
                    }

                    xStore.Update();
                    global::App.AppSettings2.Default.IsNew = false;
                }

                // The list is refetched on the worker so the completed handler can bind the
                // updated table without querying the database on the UI thread.
                xStore.Data_Get();
                global::App.AppSettings2.Default.ErrType = 0; // نجاح
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Business, "FrmStore.BgwSave_DoWork", ThisForm, null, "RalveDor.AppForms.Partner.FrmStore.Business", null, null, null, Models.DaqiqErrorSeverity.Error);
                global::App.AppSettings2.Default.ErrType = 2; // خطأ عام
            }
        }

        private void BgwSave_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 1:
                    // مشكلة في الاتصال بقاعدة البيانات
                    xClsMain.ShowErrorAlert(ClsMain.ServerdisconnectMessage);
                    break;

                case 0:
                    // تمت العملية بنجاح
                    if (global::App.AppSettings2.Default.IsNew)
                    {
                        // IsNew still true here means an insert, so the editors are cleared for
                        // the next store. After an update the values stay in place, and further
                        // saves keep updating the same StoreID.
                        xClsMain.ShowAlert(MelroliaOperationMessages.DataAdded);
                        // مسح الحقول بعد الإضافة
                        TxtStoreName.Text = string.Empty;
                        TxtStroeAddress.Text = string.Empty;
                        TxtStorePhone.Text = string.Empty;
                        TxtStoreKeeperName.Text = string.Empty;
                        ChDefultStore.Checked = false;
                        TxtStoreName.Focus();
                    }
                    else
                    {
                        xClsMain.ShowAlert(MelroliaOperationMessages.DataUpdated);
                    }
                    // Both insert and update rebind the grid to the Dt_Get refetched in
                    // BgwSave_DoWork.
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xStore.Dt_Get, "FrmStore.StoresGrid");
                    break;

                case 2:
                    xClsMain.ShowErrorAlert(ClsMain.OperationErrorMessage);
                    break;

                // ErrType 3 is the duplicate-name result set by BgwSave_DoWork.
                case 3:
                    //تكرار إسم المخزن
                    xClsMain.ShowValidationAlert("إسم المخزن موجود مسبقًا، يرجى اختيار اسم آخر");
                    break;
            }
        }

        private void BgwEdit_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                if (!xStore.xClsDb.CheckConn())
                {
                    global::App.AppSettings2.Default.ErrType = 1;
                    return;
                }
                // Reads the single store whose ID the grid's edit button placed in xStore.StoreID.
                xStore.Data_Get_WithID();
                global::App.AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Business, "FrmStore.BgwEdit_DoWork", ThisForm, null, "RalveDor.AppForms.Partner.FrmStore.Business", null, null, null, Models.DaqiqErrorSeverity.Error);
                global::App.AppSettings2.Default.ErrType = 2;
            }
        }

        private void BgwEdit_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 1:
                    xClsMain.ShowErrorAlert(ClsMain.ServerdisconnectMessage);
                    break;
                case 0:
                    // A missing or empty result leaves the editors unchanged. Otherwise row 0
                    // fills them: Col2 is the name, Col3 the address, Col4 the keeper, Col5 the
                    // phone and Col6 the default flag.
                    if (xStore.Dt_Get_WithID != null && xStore.Dt_Get_WithID.Rows.Count > 0)
                    {
                        TxtStoreName.Text = xStore.Dt_Get_WithID.Rows[0]["Col2"].ToString();
                        TxtStroeAddress.Text = xStore.Dt_Get_WithID.Rows[0]["Col3"].ToString();
                        TxtStoreKeeperName.Text = xStore.Dt_Get_WithID.Rows[0]["Col4"].ToString();
                        TxtStorePhone.Text = xStore.Dt_Get_WithID.Rows[0]["Col5"].ToString();
                        ChDefultStore.Checked = Convert.ToBoolean(xStore.Dt_Get_WithID.Rows[0]["Col6"]);
                        global::App.AppSettings2.Default.IsNew = false;
                    }
                    else
                    {
                        xClsMain.ShowValidationAlert("لم يتم العثور على السجل المحدد.");
                    }
                    break;
                case 2:
                    xClsMain.ShowErrorAlert("حدث خطأ أثناء تحميل بيانات السجل.");
                    break;
            }
        }
        private void BgwDelete_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xStore.xClsDb.CheckConn())
                {
                    global::App.AppSettings2.Default.ErrType = 1;
                    return;
                }

                bool result = xStore.Delete();
                // Here ErrType 2 means Delete returned false and 3 means an exception, unlike the
                // other workers; the completed handler's default branch reports both the same way.
                global::App.AppSettings2.Default.ErrType = (sbyte)(result ? 0 : 2);
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Business, "FrmStore.BgwDelete_DoWork", ThisForm, null, "RalveDor.AppForms.Partner.FrmStore.Business", null, null, null, Models.DaqiqErrorSeverity.Error);
                global::App.AppSettings2.Default.ErrType = 3;
            }
        }

        private void BgwDelete_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (global::App.AppSettings2.Default.ErrType)
            {
                case 1:
                    xClsMain.ShowErrorAlert(ClsMain.ServerdisconnectMessage);
                    break;
                case 0:
                    xClsMain.ShowAlert("تم حذف المخزن بنجاح.");
                    // After a delete the list is refetched synchronously on the UI thread, whereas
                    // the save path refetches on its worker.
                    xStore.Data_Get();
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xStore.Dt_Get, "FrmStore.StoresGrid");
                    break;
                default:
                    xClsMain.ShowErrorAlert("حدث خطأ أثناء حذف المخزن.");
                    break;
            }
        }

        private void SurfaceSave_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Each forwarding handler is skipped when _surface was never created.
            _surface?.SaveRecord();
        }

        private void SurfaceDelete_ItemClick(object sender, ItemClickEventArgs e)
        {
            _surface?.DeleteRecord();
        }

        private void SurfaceReload_ItemClick(object sender, ItemClickEventArgs e)
        {
            _surface?.RefreshData();
        }

        private void SurfaceNew_ItemClick(object sender, ItemClickEventArgs e)
        {
            _surface?.NewRecord();
        }

        private void FrmStore_KeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter saves; with Ctrl, Alt or Shift held the key passes through.
            // SuppressKeyPress keeps that Enter from also reaching the focused control.
            if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt && !e.Shift)
            {
                _surface?.SaveRecord();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void FrmStore_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unhooks the close callback and detaches the WPF child before disposing the host,
            // then clears the field so the host is not disposed twice.
            if (_surface != null) _surface.CloseRequested -= Surface_CloseRequested;
            if (_wpfHost != null)
            {
                _wpfHost.Child = null;
                _wpfHost.Dispose();
                _wpfHost = null;
            }
        }

        private void BeginInitialDataLoadSafe()
        {
            // The IsBusy check prevents a second RunWorkerAsync while an earlier load is still
            // running.
            if (!BgwLoad.IsBusy)
                BgwLoad.RunWorkerAsync();
        }
    }
}
