/*
 * Lets a user create, browse and edit stock items, with their unit and store grids and an optional
 * picture, doing database loads and saves on two background workers. The constructor wires the
 * workers, toolbar buttons and shortcut keys, and times each setup step. bgwLoad fills the
 * category, store and unit lookups and the list of item IDs off the UI thread. Its completion
 * handler then binds the grids, opens the requested item or a blank one, and reapplies
 * permissions. bgwSave writes the item and its changed unit and store rows in one transaction and
 * reports the outcome through the shared errType and errorMessage fields. Image edits are only
 * staged in fields and written by ApplyPendingImageChanges once the item has a positive ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Alerter;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;

using RalveDor.AppClasses;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

using RalveDor.AppClasses.Items;

using RalveDor.AppForms.Invoice;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        public FrmItemsAdd()
        {
            // Each setup step runs inside its own performance scope, and the scope is disposed in
            // a finally block so the timing closes even when the step throws.
            MelroliaPerformanceScope perfLoadS = MelroliaPerformanceScope.Begin("FrmItemsAdd.InitializeComponent", 500);
            try { InitializeComponent(); }
            finally { if (perfLoadS != null) perfLoadS.Dispose(); }
            InitPharmaSection();
            InitHideBarItem();
            alertControl.BeforeFormShow += new AlertFormEventHandler(AlerterControl1_AlertFormLoaded);

            // The workers are wired once here; each later load or save only starts them. DoWork
            // runs on a pool thread and RunWorkerCompleted is raised back on the UI thread, so UI
            // updates belong in the completion handlers.
            bgwLoad.DoWork += new DoWorkEventHandler(LoadItemsData);
            bgwLoad.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnLoadItemsCompleted);

            bgwSave.DoWork += new DoWorkEventHandler(SaveItemsInBackground);
            bgwSave.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnSaveCompleted);

            MelroliaPerformanceScope perfLoadC = MelroliaPerformanceScope.Begin("FrmItemsAdd.LoadItemImageCombos", 500);
            try { LoadTypeLookUp(); }
            finally { if (perfLoadC != null) perfLoadC.Dispose(); }
            MelroliaPerformanceScope perfLoadF = MelroliaPerformanceScope.Begin("FrmItemsAdd.ConfigureFormWindow", 700);
            try { ConfigureFormWindow(); }
            finally { if (perfLoadF != null) perfLoadF.Dispose(); }
            MelroliaPerformanceScope perfLoadI = MelroliaPerformanceScope.Begin("FrmItemsAdd.InitializeItemControls", 500);
            try { InitializeItemControls(); }
            finally { if (perfLoadI != null) perfLoadI.Dispose(); }
            MelroliaPerformanceScope perfLoadB = MelroliaPerformanceScope.Begin("FrmItemsAdd.SubscribeImageButtons", 500);
            try { SubscribeImageButtons(); }
            finally { if (perfLoadB != null) perfLoadB.Dispose(); }

            MelroliaPerformanceScope perfLoadPct = MelroliaPerformanceScope.Begin("FrmItemsAdd.LoadPercents", 500);
            // The four sale percentages are read once when the form is built and kept in fields,
            // so later changes to the stored percents are not seen until the form is opened again.
            try { MelroliaPricingService.PricingPercents loaded = MelroliaPricingService.LoadPercents(); _percentSale1 = loaded.P1; _percentSale2 = loaded.P2; _percentSale3 = loaded.P3; _percentSale4 = loaded.P4; }
            finally { if (perfLoadPct != null) perfLoadPct.Dispose(); }

            #region "Event Section Region"
 
            // New zeroes xItemStock before resetting the form, so the next item starts with no
            // stock carried over from the previous one.
            BtnNew.ItemClick += delegate { xItemStock = 0M; ResetToNewItem(); };
            BtnSave.ItemClick += delegate { TrySaveItem(isUpdate: false); };
            BtnUpdate.ItemClick += delegate { TrySaveItem(isUpdate: true); };
 
            // Navigation moves currentItemIndex through itemIds and loads that ID. For example,
            // with 3 IDs and the index at 2, Next shows msgEnd and the index stays at 2, while
            // Prev moves it to 1 and loads itemIds[1].
            BtnPrev.ItemClick += delegate { if (currentItemIndex > 0) { currentItemIndex--; LoadItemData(itemIds[currentItemIndex]); } else { xClsMain.ShowErrorAlert(msgStart); } };
            BtnNext.ItemClick += delegate { if (currentItemIndex < itemIds.Count - 1) { currentItemIndex++; LoadItemData(itemIds[currentItemIndex]); } else { xClsMain.ShowErrorAlert(msgEnd); } };
            // First and Last check for an empty list, because with no IDs, Count - 1 is -1 and
            // itemIds[-1] would throw.
            BtnFirst.ItemClick += delegate { if (itemIds.Any()) { currentItemIndex = 0; LoadItemData(itemIds[currentItemIndex]); } else { xClsMain.ShowErrorAlert(msgNoItems); } };
            BtnLast.ItemClick += delegate { if (itemIds.Any()) { currentItemIndex = itemIds.Count - 1; LoadItemData(itemIds[currentItemIndex]); } else { xClsMain.ShowErrorAlert(msgNoItems); } };

            if (CkAutoCode != null)
            {
                // Removing the handler before adding it keeps exactly one subscription, even if a
                // handler was attached earlier.
                CkAutoCode.CheckedChanged -= OnAutoCodeChanged;
                CkAutoCode.CheckedChanged += OnAutoCodeChanged;
            }

            BtnDelete.Visibility = BarItemVisibility.Never;
            BtnShowArbahItems.Visibility = BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = BarItemVisibility.Never; // إخفاء خيار الطابعة في شريط الأزرار - هذه النافذة فقط
            StatusStripBar.Visible = false; // إخفاء الشريط الفرعي (طباعة + عملة التقرير)
            LkpCatItem.ProcessNewValue += LkpCatItem_ProcessNewValue; // السماح بإضافة قيم جديدة
            this.KeyDown += HandleFormKeyDown; // 🔧 إعداد مفاتيح الاختصار
            
            // KeyPreview makes the form get KeyDown before the focused control, which is what lets
            // HandleFormKeyDown catch Ctrl+S, F3 and F2 from any editor.
            this.KeyPreview = true; // للسماح بالـ KeyDown
            #endregion
            MelroliaPerformanceScope perfLoadD = MelroliaPerformanceScope.Begin("FrmItemsAdd.UpdateHeightForVisibleRowCount", 500);
            try { EnsureModernLayout(); }
            finally { if (perfLoadD != null) perfLoadD.Dispose(); }


        }
        private System.Windows.Forms.Timer _searchTimer = new System.Windows.Forms.Timer();
        private DataTable _searchResults = new DataTable();
        private System.Windows.Forms.ListBox _searchPopup = new System.Windows.Forms.ListBox();
        private int _selectedSearchIndex = -1;
        #region "Fields Section"
        private Item xItem = new Item();
        private Stores xStores = new Stores();
        private Units xUnits = new Units();
        private ClsMain xClsMain = ClsMain.Instance;
        private ItemCategory xCategory = new ItemCategory();
        private BackgroundWorker bgwLoad = new BackgroundWorker();
        private BackgroundWorker bgwSave = new BackgroundWorker();
        private string errorMessage = string.Empty;
        private DevExpress.XtraBars.Alerter.AlertControl alertControl = new DevExpress.XtraBars.Alerter.AlertControl();

        private List<int> itemIds = new List<int>();
        private int _tempItemUnitIdSeed = -1;
        #endregion
        #region "Methods Section"

        private string _nextBarcodeSeed = string.Empty;
        private readonly ScaleLabelSupportService _scaleLabelSupport = new ScaleLabelSupportService(null);
        private string _pendingItemImageSourcePath = string.Empty;

        private void ResetItemImage(object sender, EventArgs e)
        {
            _pendingItemImageSourcePath = string.Empty;
            // A deletion is only queued for an item that already has a positive ID; an unsaved
            // item has no stored picture to remove, so only the default thumbnail is shown.
            _pendingDeleteItemImage = xItem != null && xItem.ItemID > 0;
            ShowItemImage(MelroliaItemImageService.CreateDefaultThumbnail(new Size(520, 360)));
            if (_lblItemImageState != null)
            {
                _lblItemImageState.Text = _pendingDeleteItemImage ? "سيتم حذف صورة الصنف عند الحفظ" : "لا توجد صورة";
            }
        }

        private void RefreshItemImage()
        {
            // Any staged image choice is dropped here, so this should only be called after a save
            // or when switching items, never while an unsaved picture change must be kept.
            _pendingItemImageSourcePath = string.Empty;
            _pendingDeleteItemImage = false;
            int itemId = xItem != null ? xItem.ItemID : 0;
            ShowItemImage(MelroliaItemImageService.GetThumbnailOrDefault(itemId, new Size(520, 360)));
            if (_lblItemImageState == null) return;
            // HasImage can fail on file access; an IO or access error is shown as "no image"
            // rather than surfacing an exception.
            try
            {
                _lblItemImageState.Text = itemId > 0 && MelroliaItemImageService.HasImage(itemId) ? "صورة الصنف محفوظة" : "لا توجد صورة للصنف";
            }
            catch (System.IO.IOException) { _lblItemImageState.Text = "لا توجد صورة للصنف"; }
            catch (UnauthorizedAccessException) { _lblItemImageState.Text = "لا توجد صورة للصنف"; }
        }

        /// <summary>
        /// Takes ownership of the given image. If there is no picture box, the image is disposed at
        /// once. Otherwise the replaced image is disposed, unless it is the same object, so
        /// repeated refreshes do not leak GDI handles.
        /// </summary>
        private void ShowItemImage(Image image)
        {
            if (_picItemImage == null)
            {
                if (image != null) image.Dispose();
                return;
            }
            Image previous = _picItemImage.Image;
            _picItemImage.Image = image;
            if (previous != null && !ReferenceEquals(previous, image)) previous.Dispose();
        }

        private void ApplyPendingImageChanges()
        {
            try
            {
                int itemId = xItem != null ? xItem.ItemID : 0;
                // With no positive ID the method returns before clearing the pending fields, so
                // the staged delete or source path survives until the item has been saved and has
                // an ID.
                if (itemId <= 0) return;
                // The delete runs before the save, so when both are staged the stored file ends up
                // as the new picture rather than being removed after it is written.
                if (_pendingDeleteItemImage) MelroliaItemImageService.DeleteItemImage(itemId);
                // The source file is checked again because it may have been moved or deleted since
                // it was picked; a missing file is skipped without error.
                if (!string.IsNullOrWhiteSpace(_pendingItemImageSourcePath) && System.IO.File.Exists(_pendingItemImageSourcePath))
                    MelroliaItemImageService.SaveItemImage(itemId, _pendingItemImageSourcePath);
                _pendingItemImageSourcePath = string.Empty;
                _pendingDeleteItemImage = false;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "FrmItemsAdd.ApplyPendingImageChanges", "ItemsForm", null, "ItemImageSave", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("تعذر حفظ صورة الصنف.");
            }
        }

        private void HandleFormKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts are ignored while the search box has focus, so typing there never triggers
            // a save or reset.
            if(TxtSearch.Focused) return;
            if ((e.Control && e.KeyCode == Keys.S) || e.KeyCode == Keys.F3)
            {
                // Ctrl+S and F3 take the same path as the toolbar, so the button's enabled state
                // and its click handler decide whether anything is saved.
                if (IsEditMode) { BtnUpdate.PerformClick(); } else { BtnSave.PerformClick(); }
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F2)
            {
                try { ResetToNewItem(); }
                catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "FrmItemsAdd.FrmItemsAdd_KeyDown", "ItemsForm", null, "O65oSkA9", null, null, null, MelroliaErrorSeverity.Error); xClsMain.ShowErrorAlert("O65oSkA9"); }
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// The reload is queued through the UI helper under the key "AfterChecksReload" rather than
        /// run at once, so StartLoad begins after the given delays instead of inside the triggering
        /// event.
        /// </summary>
        private void QueueDelayedRefresh(object sender, EventArgs e)
        {
            MelroliaUiPerformanceHelper.RunDelayed(this, "AfterChecksReload", new Action(StartLoad), 500, 700);
        }

        /// <inheritdoc/>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Permissions are fetched once the form is visible, and ApplyPermissions can then
            // close it. They are applied again at the end of a successful load, because the grids
            // are set up there.
            _pr = PermissionService.For("ItemsForm");
            ApplyPermissions();
        }

        private void ConfigureFormWindow()
        {
            this.Text = "ﻝﻵﺎﺻ";
            this.StartPosition = FormStartPosition.CenterScreen;
            alertControl.AutoFormDelay = 5000;
        }

        /// <summary>
        /// ReadOnly, Enabled and TabStop are switched together, so a blocked editor cannot be typed
        /// in, clicked into, or reached with Tab. A null editor is ignored.
        /// </summary>
        private static void SetEditorEnabled(DevExpress.XtraEditors.BaseEdit edit, bool allow)
        {
            if (edit == null) return;
            edit.Properties.ReadOnly = !allow;
            edit.Enabled = allow;
            edit.TabStop = allow;
        }

        private void ApplyPermissions()
        {
            // Without view rights a warning is shown and the form closes; the return stops the
            // rest of the settings from touching a closing form.
            if (!UserPermission.CanView)
            {
                MessageBox.Show(this, "ليس لديك صلاحية لعرض هذه الشاشة.", "Ņsâq", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.Close();
                return;
            }

            BtnNew.Enabled = UserPermission.CanAdd;
            // Save is allowed with either add or edit rights, while Update needs edit rights. Save
            // still checks the matching right again on the worker.
            BtnSave.Enabled = UserPermission.CanAdd || UserPermission.CanEdit;
            BtnUpdate.Enabled = UserPermission.CanEdit;
            BtnMakeBarcode.Enabled = UserPermission.CanPrint;
            BtnAddItemQuick.Enabled = UserPermission.CanAdd;

            bool allowEdit = UserPermission.CanAdd || UserPermission.CanEdit;
            SetEditorEnabled(TxtItemName, allowEdit);
            SetEditorEnabled(TxtItemNameLateny, allowEdit);
            SetEditorEnabled(TxtItemCode, allowEdit);
            ChkDefultItemName.Enabled = allowEdit;
            LkpCatItem.Enabled = allowEdit;
            LkpType.Enabled = allowEdit;
            ChkActive.Enabled = allowEdit;

            // Column rules only apply when the grids use a GridView and a column with that field
            // name exists; missing columns are skipped without error.
            if (GcUnit.MainView is GridView uv)
            {
                uv.OptionsBehavior.Editable = allowEdit;
                // Cost is hidden without cost-view rights. The cost and four sale prices are
                // editable only when the user may both edit the item and change prices.
                var cost = uv.Columns["UnitCost_Const"]; if (cost != null) { cost.Visible = UserPermission.CanViewCost; cost.OptionsColumn.AllowEdit = allowEdit && UserPermission.CanChangePrice; }
                var sale1 = uv.Columns["UnitSale1"]; if (sale1 != null) sale1.OptionsColumn.AllowEdit = allowEdit && UserPermission.CanChangePrice;
                var sale2 = uv.Columns["UnitSale2"]; if (sale2 != null) sale2.OptionsColumn.AllowEdit = allowEdit && UserPermission.CanChangePrice;
                var sale3 = uv.Columns["UnitSale3"]; if (sale3 != null) sale3.OptionsColumn.AllowEdit = allowEdit && UserPermission.CanChangePrice;
                var sale4 = uv.Columns["UnitSale4"]; if (sale4 != null) sale4.OptionsColumn.AllowEdit = allowEdit && UserPermission.CanChangePrice;
                // The VAT flag column is shown and editable only with edit rights, in both the
                // unit grid and the store grid.
                var vatActive = uv.Columns["VatActive"]; if (vatActive != null) { vatActive.OptionsColumn.AllowEdit = UserPermission.CanEdit; vatActive.Visible = UserPermission.CanEdit; }
            }

            if (GcStore.MainView is GridView sv)
            {
                sv.OptionsBehavior.Editable = allowEdit;
                var qty = sv.Columns["ItemQty"]; if (qty != null) qty.OptionsColumn.AllowEdit = allowEdit;
                var vatActive = sv.Columns["VatActive"]; if (vatActive != null) { vatActive.OptionsColumn.AllowEdit = UserPermission.CanEdit; vatActive.Visible = UserPermission.CanEdit; }
            }
        }

        #region "BGW Section Region"

        /// <summary>
        /// Handles the DoWork event of the bgwLoad control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        private void LoadItemsData(object sender, DoWorkEventArgs e)
        {
            try
            {
                // errType is the result code read by OnLoadItemsCompleted: 1 means no connection,
                // 2 means an exception, and 0 is set only after every step below has succeeded.
                if (!xItem.xClsDb.CheckConn()) { errType = 1; return; }
                DataTable dtAllItems;
                using (MelroliaPerformanceScope perfSvc = MelroliaPerformanceScope.Begin("ItemsLookupLoad.Service", 700))
                {
                    // The lookups are read through ItemLookupRefreshService with false passed to
                    // each call, then the blank unit and store tables for a new item, then the
                    // full item list.
                    xItem.Dt_Categories = ItemLookupRefreshService.GetItemCategories(false);
                    xStores.Dt_Get_Lkp = ItemLookupRefreshService.GetStores(false);
                    xUnits.Dt_Get_Lkp = ItemLookupRefreshService.GetUnits(false);
                }
                using (MelroliaPerformanceScope perfSvc = MelroliaPerformanceScope.Begin("ItemsLookupLoad.NewItemUnit", 700)) xItem.Data_Get_NewItemUnit();
                using (MelroliaPerformanceScope perfSvc = MelroliaPerformanceScope.Begin("ItemsLookupLoad.NewItemStores", 700)) xItem.Data_Get_NewItemStores();
                using (MelroliaPerformanceScope perfSvc = MelroliaPerformanceScope.Begin("ItemsLookupLoad.AllItems", 700)) dtAllItems = xItem.GetAllItems();
                // itemIds is replaced as a whole list, which resets the navigation source on each
                // load. A null ItemID cell makes Field<int> throw, and that ends in errType 2.
                itemIds = dtAllItems.AsEnumerable().Select(row => row.Field<int>("ItemID")).ToList();
                errType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "FrmItemsAdd.bgwLoad_DoWork", "ItemsForm", null, "O64k3LQp", null, null, null, MelroliaErrorSeverity.Error);
                errType = 2;
            }
        }

        /// <summary>
        /// Handles the RunWorkerCompleted event of the bgwLoad control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void OnLoadItemsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (errType == 0)
            {
                // Everything in this branch runs on the UI thread after a successful load, so
                // binding and grid setup here touch controls safely.
                UseWaitCursor = false;
                using (MelroliaPerformanceScope perfSvc = MelroliaPerformanceScope.Begin("ItemsAddLookupBind", 500)) BindLookUpWithColumns(LkpCatItem, xItem.Dt_Categories, "CatItemID", "CatItemName");
                LoadTypeLookUp();
                // السماح للمستخدم بإدخال قيم جديدة
                LkpCatItem.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;

                using (MelroliaPerformanceScope perfSvc = MelroliaPerformanceScope.Begin("ItemsUnitPanelRefresh", 700)) SetUpUnitAndStoreGrids();
                // Each grid handler is removed before being added because this completion can run
                // again for later loads, and re-adding alone would fire the handler twice per
                // event.
                GvUnit.ValidatingEditor -= new BaseContainerValidateEditorEventHandler(GvUnit_ValidatingEditor);
                GvUnit.ValidatingEditor += new BaseContainerValidateEditorEventHandler(GvUnit_ValidatingEditor);
                GvUnit.InvalidRowException -= new InvalidRowExceptionEventHandler(Unit_InvalidRowException);
                GvUnit.InvalidRowException += new InvalidRowExceptionEventHandler(Unit_InvalidRowException);

                GvUnit.CellValueChanged -= new CellValueChangedEventHandler(GvUnit_CellValueChanged);
                GvUnit.CellValueChanged += new CellValueChangedEventHandler(GvUnit_CellValueChanged);

                GvUnit.ShowingEditor -= new System.ComponentModel.CancelEventHandler(Grid_ShowingEditor);
                GvUnit.ShowingEditor += new System.ComponentModel.CancelEventHandler(Grid_ShowingEditor);

                GvStore.ValidatingEditor -= new BaseContainerValidateEditorEventHandler(ValidateGridCell);
                GvStore.ValidatingEditor += new BaseContainerValidateEditorEventHandler(ValidateGridCell);

                GvStore.InvalidRowException -= new InvalidRowExceptionEventHandler(Unit_InvalidRowException);
                GvStore.InvalidRowException += new InvalidRowExceptionEventHandler(Unit_InvalidRowException);

                GvStore.ShowingEditor -= new System.ComponentModel.CancelEventHandler(Grid_ShowingEditor);
                GvStore.ShowingEditor += new System.ComponentModel.CancelEventHandler(Grid_ShowingEditor);
                GvUnit.OptionsBehavior.EditorShowMode = EditorShowMode.Click; // كبسة واحدة مبدئياً

                GvUnit.OptionsNavigation.AutoFocusNewRow = true;
                // The flag marks that the reference data has finished loading at least once.
                _initialItemsAddLoadCompleted = true; // اكتمال البيانات المرجعية مرة واحدة
                // The item to open is chosen in order: a pending requested ID, then ItemID when in
                // edit mode or when it is positive. For example, with no pending ID, edit mode on
                // and ItemID 42, item 42 opens only if it is in itemIds.
                int targetId = pendingItemIdToLoad ?? 0;
                if (targetId <= 0 && (IsEditMode || ItemID > 0)) targetId = ItemID;
                // The pending request is cleared before it is used, so a later reload does not
                // reopen the same item.
                pendingItemIdToLoad = null;
                if (targetId > 0)
                {
                    int targetIndex = itemIds.IndexOf(targetId);
                    if (targetIndex >= 0)
                    {
                        currentItemIndex = targetIndex;
                        LoadItemData(targetId);
                    }
                    else
                    {
                        // A requested ID that is missing from the loaded list shows a validation
                        // alert and falls back to a blank item, so currentItemIndex never points
                        // at a wrong entry.
                        xClsMain.ShowValidationAlert("الصنف المطلوب ليس ضمن الأصناف المحمّلة حالياً.");
                        ResetToNewItem();
                    }
                }
                else
                {
                    ResetToNewItem();
                }
                // Permissions are applied after the grids are set up, so the edit and visibility
                // rules cover the columns that exist now.
                ApplyPermissions();
            }
            else if (errType == 1)
            {
                xClsMain.ShowErrorAlert("tm7wjb64");
            }
            else
            {
                xClsMain.ShowErrorAlert("7r3gty9k");
            }
        }
        #endregion



        #region "BGW Save Data"

        private void SaveItemsInBackground(object sender, DoWorkEventArgs e)
        {
            // e.Argument must be a boolean passed when the worker is started; any other value
            // throws here, outside the try, and BackgroundWorker reports that through the
            // completion event's Error.
            bool isUpdate = (bool)e.Argument;

            // Result codes: -1 means no error was recorded, 4 means a connection problem, 5 means
            // a failure, 6 means missing rights, and 7 means a validation message shown as it is.
            errType = -1; errorMessage = null; bool abortedByValidation = false;
            try
            {
                // Rights are checked again on the worker, so a save started by Ctrl+S or F3 is
                // still refused without the matching add or edit right.
                if (isUpdate && !UserPermission.CanEdit) { errType = 6; errorMessage = "ليس لديك صلاحية تعديل الأصناف."; return; }
                if (!isUpdate && !UserPermission.CanAdd) { errType = 6; errorMessage = "ليس لديك صلاحية إضافة الأصناف."; return; }
                if (!xItem.xClsDb.CheckConn())
                {
                    errType = 4;
                    errorMessage = "قاعدة البيانات غير متصلة. يرجى التحقق من اتصال قاعدة البيانات.";
                    return;
                }

                // Changed and deleted rows are captured before the transaction. The AcceptChanges
                // calls below reset row states and remove deleted rows, so these lists are the
                // only record of what this save changed.
                List<DataRow> unitsAddedOrModified = xItem.Dt_Units.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Added || r.RowState == DataRowState.Modified).ToList();
                List<DataRow> unitsDeleted = xItem.Dt_Units.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted).ToList();
                List<DataRow> storesAddedOrModified = xItem.Dt_Stores.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Added || r.RowState == DataRowState.Modified).ToList();
                List<DataRow> storesDeleted = xItem.Dt_Stores.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted).ToList();

                // Everything inside this delegate runs in one database transaction; an exception
                // thrown from it leaves the tables un-accepted, so the same rows stay pending for
                // the next save.
                xItem.xClsDb.InTransaction(() =>
                {
                    // The unit context is read from the radio button once at the start, so every
                    // later step in this save uses the same value.
                    var additionalUnitContextAtSave = MelroliaItemUnitService.NormalizeUnitContext(xItem.RadioItemUnitIsAdd.Checked);
                    ItemSaveWorker saveWorker = new ItemSaveWorker { unitsAddedOrModified = unitsAddedOrModified, unitsDeleted = unitsDeleted, storesAddedOrModified = storesAddedOrModified, storesDeleted = storesDeleted, Validator = new ValidationErrorThrower { Owner = this, isUpdate = isUpdate } };
                    // The finally copies the validation flag even when SaveItem throws, so the
                    // OperationCanceledException handler can tell a validation stop from a real
                    // cancellation.
                    try { saveWorker.SaveItem(); } finally { abortedByValidation = saveWorker.Validator.abortedByValidation; }
                    string ItemID = xItem.ItemID.ToString();
                    string headerStoredItemCode = (TxtItemCode.Text ?? "").Trim();

                    // CollectItemIds gives the unit and store ID lists that are checked for held
                    // deletes and matched before the cleanup step.
                    var (units, stores) = ItemUnitPersistenceService.CollectItemIds(unitsAddedOrModified, storesAddedOrModified, unitsDeleted, storesDeleted);
                    var unitIds = units.IDs;
                    var storeIds = stores.IDs;

                    ItemUnitPersistenceService.ValidateNoHeldDeleteAll(ItemID, unitIds, storeIds, xItem.xClsDb);
                    ItemUnitPersistenceService.ResolveSmartMatch(ItemID, unitsAddedOrModified, unitIds, additionalUnitContextAtSave, (int)CmbCompany.EditValue, (int)CmbBranch.EditValue, xItem.xClsDb);

                    // Existing row IDs are added without duplicates. For example, with unitIds
                    // ["3"], a row with ID "3" is skipped, a row with "7" is appended to give
                    // ["3","7"], and a blank ID from a new row is ignored.
                    foreach (DataRow r in unitsAddedOrModified)
                    {
                        string existingUnitID = r["ItemUnitID"]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(existingUnitID) && !unitIds.Contains(existingUnitID))
                            unitIds.Add(existingUnitID);
                    }

                    foreach (DataRow r in storesAddedOrModified)
                    {
                        string existingItemStoreID = r["ItemStoreID"]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(existingItemStoreID) && !storeIds.Contains(existingItemStoreID))
                            storeIds.Add(existingItemStoreID);
                    }

                    // The item code is passed for barcode use only when parameter 5 is on;
                    // otherwise null is passed.
                    string currentItemCodeForBarcode = ClsParam.IsTrue(5d) ? TxtItemCode.Text : null;

                    ItemUnitPersistenceService.CleanupDuplicateMinimalUnits(unitsAddedOrModified, unitIds, ItemID, xItem.Dt_Units, xItem.xClsDb, currentItemCodeForBarcode, headerStoredItemCode, headerStoredItemCode);
                });
                // AcceptChanges runs only after the transaction returns without throwing, marking
                // rows unchanged so a later save does not write them again.
                xItem.Dt_Units.AcceptChanges();
                xItem.Dt_Stores.AcceptChanges();

            }
            catch (OperationCanceledException ex)
            {
                // A cancellation raised by validation is not logged and leaves errType at -1 with
                // no message. Any other cancellation is logged and reported as errType 5.
                if (!abortedByValidation) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "FrmItemsAdd.bgwSave_DoWork", "ItemsForm", null, "hGQy97R765", null, null, null, MelroliaErrorSeverity.Error); errType = 5; errorMessage = "hGQy97R765"; return; }
            }
            catch (MySqlException ex) when (IsTransientConnectionError(ex)) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "FrmItemsAdd.bgwSave_DoWork", "ItemsForm", null, "4kKtkW7d", null, null, null, MelroliaErrorSeverity.Error); errType = 4; errorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "F5CAF47B48", MelroliaErrorCategory.Inventory); }

            catch (MySqlException ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "FrmItemsAdd.bgwSave_DoWork", "ItemsForm", null, "cl4qAtcT", null, null, null, MelroliaErrorSeverity.Error); errType = 5; errorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عَبّرْتِالهاتَ طبقات حزام® العبادَةِocrاتتª", MelroliaErrorCategory.Inventory); }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // User-facing validation errors are not logged; their message is passed through
                // unchanged as errType 7.
                errType = 7;
                errorMessage = ex.Message;
            }
            catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "FrmItemsAdd.bgwSave_DoWork", "ItemsForm", null, "hGQy97R765", null, null, null, MelroliaErrorSeverity.Error); errType = 5; errorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "عَبّرْتِالهاتَ طبقات حزام® العبادَةِocrاتتª", MelroliaErrorCategory.Inventory); }
        }

        /// <summary>
        /// Returns false only for a Modified row whose original and current ItemQty are both set
        /// and equal as decimals. A missing column, an unmodified state, a missing version, null,
        /// DBNull, or a conversion error all count as changed. For example, an original of 5 and a
        /// current of 7 returns true.
        /// </summary>
        private static bool IsPriceChanged(DataRow r)
        {
            try
            {
                if (r == null || r.Table == null || !r.Table.Columns.Contains("ItemQty")) return true;
                if (r.RowState != DataRowState.Modified || !r.HasVersion(DataRowVersion.Original) || !r.HasVersion(DataRowVersion.Current)) return true;
                object o = r["ItemQty", DataRowVersion.Original], n = r["ItemQty", DataRowVersion.Current];
                if (o == null || o == DBNull.Value || n == null || n == DBNull.Value) return true;
                return Convert.ToDecimal(o) != Convert.ToDecimal(n);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return true; }
        }
        #endregion

        #endregion
    }
}
