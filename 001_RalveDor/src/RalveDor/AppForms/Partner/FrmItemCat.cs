/*
 * Manages item categories in a DevExpress grid form. A grid lists each category with a hidden ID
 * column, a name column and an edit-button column, and one text box takes the name to insert or
 * update. All database work runs in four BackgroundWorkers (load, save, edit fetch, delete) that
 * share the single ItemCategory model. Each DoWork stores its outcome as a number in
 * AppSettings2.Default.ErrType, and the matching RunWorkerCompleted handler switches on it to bind
 * the grid or show a message. AppSettings2.Default.IsNew decides insert versus update: the edit
 * button sets it false, while New, delete, a reload and every successful save set it back to true.
 */
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraEditors;
using DevExpress.Utils;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using App;
using Localization2;
using Messages;
using System.Windows.Forms;

namespace RalveDor.AppForms.Partner
{
    /// <summary>
    /// The toolbar buttons (BtnSave, BtnNew and the others) and PnlMain come from the base class;
    /// this class hides the navigation ones and wires the rest.
    /// </summary>
    public class FrmItemCat : FrmTmp
    {
        /// <summary>
        /// The single model instance all workers share: handlers write CategoryID and CategoryName
        /// into it, and workers fill Dt_Get and Dt_Get_WithID for the completed handlers to read.
        /// </summary>
        ItemCategory xCategory;
        /// <summary>
        /// Source of every alert the completed handlers show.
        /// </summary>
        private ClsMain xClsMain;
        /// <summary>
        /// Null until OnShown stores it; the PR property falls back to a fresh lookup while it is
        /// null.
        /// </summary>
        private PermissionRecord _pr;

        /// <summary>
        /// Key passed to PermissionService and the form name given to error logging.
        /// </summary>
        const string ThisForm = nameof(FrmItemCat);
        #region Constructor
        public FrmItemCat()
        {
            InitializeComponent();

            // In the designer the constructor returns here, so xCategory and xClsMain stay null
            // and no handlers are wired.
            if (IsInDesignModeSafe()) return; // Skip logic in Designer mode

            xCategory = new ItemCategory();
            xClsMain = ClsMain.Instance;

            Initialize();
        }

        private void Initialize()
        {
            // Runs before any data is bound, so the workers and handlers can look columns up by
            // the field names it assigns.
            Gv_FormSetup();
            BtnShowArbahItems.Visibility = BarItemVisibility.Never;
            BtnFirst.Visibility = BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = BarItemVisibility.Never;
            BtnLast.Visibility = BarItemVisibility.Never;
            BtnNext.Visibility = BarItemVisibility.Never;
            BtnPrev.Visibility = BarItemVisibility.Never;
            TxtCategoryName.Focus();

            // Save, Delete, Update and New are subscribed here in code; the designer wires only
            // BtnNw and the workers, so without these lines the main toolbar buttons would do
            // nothing.
            BtnSave.ItemClick += BtnSave_ItemClick;
            BtnDelete.ItemClick += BtnDelete_ItemClick;
            BtnUpdate.ItemClick += BtnUpdate_ItemClick;
            BtnNew.ItemClick += BtnNew_ItemClick;
            // KeyPreview lets FrmItemCat_KeyDown see F2, F3, F5 and Escape before the focused
            // editor does.
            KeyPreview = true;
            KeyDown += FrmItemCat_KeyDown;
        }

        /// <summary>
        /// Until OnShown stores _pr, each read asks PermissionService again; afterwards the cached
        /// record is returned. BgwSave and BgwDelete read PR on their worker threads.
        /// </summary>
        private PermissionRecord PR => _pr ?? PermissionService.For(ThisForm);

        /// <summary>
        /// Sets ReadOnly, Enabled and TabStop together so a disabled editor can be neither typed in
        /// nor reached with Tab; a null editor is ignored.
        /// </summary>
        private static void SetEditorEnabled(BaseEdit editor, bool on)
        {
            if (editor == null) return;
            editor.Properties.ReadOnly = !on;
            editor.Enabled = on;
            editor.TabStop = on;
        }

        private void ApplyPermissions()
        {
            // Without view rights the user is warned and the form closes before any button state
            // is set.
            if (!PR.CanView)
            {
                RalveDor.AppForms.WpfNative.DaqiqDialogs.Warn(this, UiStrings.GW(), MessageTexts.hi(), null);
                Close();
                return;
            }
            BtnNew.Enabled = PR.CanAdd;
            // Save stays usable with either right because BgwSave checks CanAdd or CanEdit again
            // by IsNew; for example, a user with only CanEdit can press Save, but a new record
            // then ends with ErrType 5.
            BtnSave.Enabled = PR.CanAdd || PR.CanEdit;
            BtnUpdate.Enabled = PR.CanEdit;
            BtnDelete.Enabled = PR.CanDelete;
            bool editing = PR.CanAdd || PR.CanEdit;
            SetEditorEnabled(TxtCategoryName, editing);
            // The edit-button column is found by the field name Gv_FormSetup gave it; without edit
            // rights it is hidden and not editable, which closes the row-edit path into BgwEdit.
            // If the view or column is missing, this step is skipped.
            if (Gc.MainView is GridView cg && cg.Columns.ColumnByFieldName(MessageTexts.hJ()) is GridColumn c)
            {
                c.OptionsColumn.AllowEdit = PR.CanEdit;
                c.Visible = PR.CanEdit;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Permissions are fetched here rather than in the constructor, so ApplyPermissions can close
            // the form. Only a shown form can be closed this way after warning the user.
            _pr = PermissionService.For(ThisForm);
            ApplyPermissions();
        }

        private void BtnSave_ItemClick(object sender, ItemClickEventArgs e)
        {
            // A blank or whitespace-only name turns the caption red with a message and stops;
            // BgwSave is not started.
            if (String.IsNullOrWhiteSpace(TxtCategoryName.Text))
            {
                LycName.AppearanceItemCaption.ForeColor = Color.Red;
                LycName.Text = MessageTexts.hj();
                TxtCategoryName.Focus();
            }
            else
            {
                //Clear Red marks
                LycName.AppearanceItemCaption.ForeColor = Color.Black;
                // Restores the caption text the designer set, undoing the red error state.
                LycName.Text = "اسم الفئة";
                //-------------------------------------------------------------------------

                //Set Category Name to the model
                xCategory.CategoryName = TxtCategoryName.Text.Trim();

                //Run Save Background worker
                if (!BgwSave.IsBusy)
                    BgwSave.RunWorkerAsync();
            }
        }

        private void BtnUpdate_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Reloads the grid; BgwLoad's completion sets IsNew back to true, so a pending edit
            // becomes an insert on the next save while the typed name stays in the box.
            if (!BgwLoad.IsBusy)
                BgwLoad.RunWorkerAsync();
        }

        private void TxtCategoryName_EditValueChanged(object sender, EventArgs e)
        {
            // Only clears the red mark once text is entered; blanking the box does not mark it
            // again until Save is pressed.
            if (!String.IsNullOrWhiteSpace(TxtCategoryName.Text))
            {
                LycName.AppearanceItemCaption.ForeColor = Color.Black;
                LycName.Text = "اسم الفئة";
            }
        }

        private void BtnNew_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Routes the next save through IsDuplicateForInsert and Insert.
            AppSettings2.Default.IsNew = true;
            TxtCategoryName.Text = String.Empty;
            TxtCategoryName.Focus();
        }

        #endregion
        #region GridView
        /// <summary>
        /// CategoryID
        /// CategoryName
        /// </summary>
        private void Gv_FormSetup()
        {
            // Setup is skipped entirely unless the main view is a GridView.
            if (this.Gc.MainView is not GridView Gv)
                return;
            Gv.ColumnPanelRowHeight = 26;
            Gv.RowHeight = 26;
            
            Gv.Columns.Clear();
            Gv.Columns.AddRange(new GridColumn[]
            {
                //Hidden Category ID Column
                new GridColumn()
                {
                    // This hidden column carries the key that the edit button and delete read back
                    // by the same field name.
                    FieldName = UiStrings.Bze(),
                    Caption = MessageTexts.hK(),
                    Visible = false
                },

                //CategoryName Column
                new GridColumn()
                {
                    FieldName = UiStrings.mf(),
                    Caption = "اسم الفئة",
                    Visible = true,
                    VisibleIndex = 0
                }
            });

            // إضافة عمود زر التحرير
            RepositoryItemButtonEdit btnEditor = new RepositoryItemButtonEdit
            {
                TextEditStyle = TextEditStyles.DisableTextEditor // تعطيل حقل النص والابقاء على الزر
            };
            // The first button becomes a glyph button with the edit icon; with the text part
            // disabled, clicks only raise ButtonClick.
            btnEditor.Buttons[0].Kind = ButtonPredefines.Glyph;
            btnEditor.Buttons[0].ImageOptions.Image = ImageResources.icons8_edit_row_16;
            btnEditor.ButtonClick += (s, e) =>
            {
                // A focused handle of -1 means no row is selected; a focused row that is not a
                // DataRowView is ignored without a message.
                if (Gv.FocusedRowHandle == -1)
                {
                    xClsMain.ShowErrorAlert("لم يتم تحديد أي صف في الجدول");
                    return;
                }
                if (Gv.GetFocusedRow() is DataRowView row)
                {
                    // The row's ID goes into the shared model and IsNew turns false before BgwEdit
                    // starts, so the name fetched later is saved as an update of this ID. If
                    // BgwEdit is busy, the click starts nothing, but CategoryID and IsNew have
                    // already changed.
                    xCategory.CategoryID = Convert.ToInt32(row[UiStrings.Bze()]);
                    AppSettings2.Default.IsNew = false;
                    if (!BgwEdit.IsBusy)
                        BgwEdit.RunWorkerAsync();
                }
            };
            // Unlike the other two columns this one stays editable so its button receives clicks;
            // ApplyPermissions finds it by this field name.
            GridColumn colEdit = new GridColumn
            {
                FieldName = MessageTexts.hJ(),
                Caption = UiStrings.aLY(),
                ColumnEdit = btnEditor,
                Visible = true,
                VisibleIndex = 1,
                Width = 30,
                OptionsColumn = { 
                    AllowEdit = true, 
                    ReadOnly = false  
                }
            };
            Gv.Columns.Add(colEdit);
            Gc.RepositoryItems.Add(btnEditor);
            // Every column except the edit-button column, matched by caption, is made read-only so
            // cells cannot be typed into.
            foreach (GridColumn column in Gv.Columns)
            {
                if (column.Caption != UiStrings.aLY())
                {
                    column.OptionsColumn.AllowEdit = false;
                    column.OptionsColumn.ReadOnly = true;
                }
            }
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(Gv);
            Gv.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            Gv.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(Gv);
        }
        #endregion
        #region Background Workers
        private void BgwLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // ErrType 1 marks a failed connection check, shown as UiStrings.EdA() after
                // completion.
                if (!xCategory.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1; //Check Database error.
                    return;
                }
                using (MelroliaPerformanceScope.Begin("ItemCategoryForm.BgwLoad", 500))
                {
                    // Fills xCategory.Dt_Get, which the completed handler binds on the UI thread.
                    xCategory.Data_Get();
                }
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                // The exception is logged under the Inventory category and turned into ErrType 2
                // instead of being rethrown, so e.Error stays null and the completed handler
                // relies on ErrType alone.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "فشل تحميل فئات الأصناف",
                    ThisForm,
                    null,
                    MessageTexts.hM(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 2; //Code error.
            }
        }
        private void BgwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0: //show data on Categories table
                    // A successful load resets IsNew, binds Dt_Get and reapplies permissions to
                    // the edit column.
                    AppSettings2.Default.IsNew = true;
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xCategory.Dt_Get, MessageTexts.hm());
                    ApplyPermissions();
                    break;
                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.EdA());
                    break;
                case 2:
                    xClsMain.ShowErrorAlert(UiStrings.Eda());
                    break;
                // Other values show nothing.
                default:
                    break;
            }
        }
        private void BgwSave_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The right checked depends on IsNew: CanAdd for an insert, CanEdit for an update.
                // Lacking it gives ErrType 5 before any database call.
                if (AppSettings2.Default.IsNew)
                {
                    if (!PR.CanAdd)
                    {
                        AppSettings2.Default.ErrType = 5;
                        return;
                    }
                }
                else if (!PR.CanEdit)
                {
                    AppSettings2.Default.ErrType = 5;
                    return;
                }
                if (!xCategory.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;//Check Database error.
                    return;
                }
                if (AppSettings2.Default.IsNew)
                {
                    // A duplicate yields ErrType 3 and nothing is written.
                    if (xCategory.IsDuplicateForInsert())
                    {
                        AppSettings2.Default.ErrType = 3;
                        return;
                    }
                    xCategory.Insert();
                    // IsNew is rewritten with its own value so the completed handler can pick the
                    // insert message (true) or the update message (false).
                    AppSettings2.Default.IsNew = true;
                }
                else
                {
                    if (xCategory.IsDuplicateForUpdate())
                    {
                        AppSettings2.Default.ErrType = 3;
                        return;
                    }
                    xCategory.Update();
                    AppSettings2.Default.IsNew = false;
                }
                // Reloading inside the worker lets the completed handler bind fresh data without
                // another database call.
                xCategory.Data_Get();
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "فشل حفظ فئة الصنف",
                    ThisForm,
                    null,
                    MessageTexts.hn(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 2;
            }
        }
        private void BgwSave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                case 0:
                    // The message follows IsNew as DoWork left it; IsNew then returns to true, so
                    // after an update the next save inserts unless the edit button is used again.
                    xClsMain.ShowAlert(AppSettings2.Default.IsNew ? MessageTexts.ho() : MessageTexts.hO());
                    AppSettings2.Default.IsNew = true;
                    //Show data on Categories table
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xCategory.Dt_Get, MessageTexts.hm());
                    //Clear Category Name()
                    TxtCategoryName.Text = string.Empty;
                    TxtCategoryName.Focus();
                    break;
                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.EdA());
                    break;
                case 2:
                    xClsMain.ShowErrorAlert(UiStrings.Gnb());
                    break;
                case 3:
                    xClsMain.ShowValidationAlert(MessageTexts.hP());
                    break;
                case 5:
                    xClsMain.ShowValidationAlert(MessageTexts.hp());
                    break;
            }
        }
        private void BgwEdit_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xCategory.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1; //Check Database error.
                    return;
                }
                // Uses the CategoryID set by the edit button and fills Dt_Get_WithID.
                xCategory.Data_Get_WithID();
                AppSettings2.Default.ErrType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "فشل جلب بيانات فئة الصنف",
                    ThisForm,
                    null,
                    MessageTexts.hq(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                AppSettings2.Default.ErrType = 2; //Code error.
            }
        }

        private void BgwEdit_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only success with at least one row fills the name box. A failed connection, an
            // exception or a missing row all show the same hR message, and IsNew stays false from
            // the button click.
            if (AppSettings2.Default.ErrType == 0 && xCategory.Dt_Get_WithID.Rows.Count > 0)
            {

                // Only the name column of the first row is read.
                TxtCategoryName.Text = xCategory.Dt_Get_WithID.Rows[0][UiStrings.mf()].ToString();
                AppSettings2.Default.IsNew = false;
            }
            else
            {
                xClsMain.ShowErrorAlert(MessageTexts.hR());
            }
        }

        private void BtnDelete_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Rights are checked here before any prompt and again in BgwDelete_DoWork.
            if (!PR.CanDelete)
            {
                xClsMain.ShowValidationAlert(MessageTexts.hr());
                return;
            }
            // FocusedRowHandle >= 0 limits deletion to data rows; negative handles fall through to
            // the ht error message.
            if (Gc.MainView is GridView Gv && Gv.FocusedRowHandle >= 0)
            {
                if (Gv.GetFocusedRow() is not DataRowView r)
                {
                    return;
                }
                int CategoryID = Convert.ToInt32(r[UiStrings.Bze()]);
                string CategoryName = r[UiStrings.mf()].ToString();
                // Cancelling the confirmation returns with no message and nothing changed.
                if (RalveDor.AppForms.WpfNative.DaqiqDialogs.Confirm(this, MessageTexts.hS(), $"Category: [{CategoryName}] will be delete, are you sure?", UiStrings.HY(), UiStrings.EnA(), false, true))
                {
                    // The ID is copied into the model, IsNew is reset and the box is cleared
                    // before the worker starts, so the form is back in new-record state whatever
                    // the delete result.
                    xCategory.CategoryID = CategoryID;
                    AppSettings2.Default.IsNew = true;
                    TxtCategoryName.Text = String.Empty;
                    BgwDelete.RunWorkerAsync();
                }
                return;
            }
            xClsMain.ShowErrorAlert(MessageTexts.ht());
        }

        private void BgwDelete_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!PR.CanDelete)
                {
                    AppSettings2.Default.ErrType = 4;
                    return;
                }
                if (!xCategory.xClsDb.CheckConn())
                {
                    AppSettings2.Default.ErrType = 1;//Check Database error.
                    return;
                }
                
                bool Deleted = xCategory.Delete();
                // Delete's boolean becomes ErrType 0 on success and 2 when it reports failure.
                AppSettings2.Default.ErrType = (sbyte)(Deleted ? 0 : 2);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "فشل حذف فئة الصنف",
                    ThisForm,
                    null,
                    MessageTexts.hu(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // An exception maps to ErrType 3, which the completed handler sends to its default
                // branch along with 2.
                AppSettings2.Default.ErrType = 3; //Code error.
            }
        }

        private void BgwDelete_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (AppSettings2.Default.ErrType)
            {
                // On success the list is reloaded with Data_Get on the UI thread, not in the
                // worker, before Dt_Get is rebound.
                case 0:
                    xClsMain.ShowAlert(MessageTexts.hV());
                    //Reload categories (refresh).
                    xCategory.Data_Get();
                    //Show data on Categories table
                    MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gv, xCategory.Dt_Get, MessageTexts.hm());
                    break;
                case 1:
                    xClsMain.ShowErrorAlert(UiStrings.GnB());
                    break;
                case 4:
                    xClsMain.ShowValidationAlert(MessageTexts.hr());
                    break;
                // ErrType 2 from a failed Delete, 3 from an exception, and any other value share
                // the generic EdL message.
                default:
                    xClsMain.ShowErrorAlert(UiStrings.EdL());
                    break;
            }
        }


        #endregion
        #region Dispose
        /// <summary>
        /// Disposes the designer's components container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.TxtCategoryName = new DevExpress.XtraEditors.TextEdit();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LycName = new DevExpress.XtraLayout.LayoutControlItem();
            this.BgwLoad = new System.ComponentModel.BackgroundWorker();
            this.BgwSave = new System.ComponentModel.BackgroundWorker();
            this.BgwEdit = new System.ComponentModel.BackgroundWorker();
            this.barButtonItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItem2 = new DevExpress.XtraBars.BarButtonItem();
            this.BtnNw = new DevExpress.XtraBars.BarButtonItem();
            this.BtnFakeSave = new DevExpress.XtraBars.BarButtonItem();
            this.BgwDelete = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCategoryName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycName)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Controls.Add(this.layoutControl1);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.PnlMain.Size = new System.Drawing.Size(1834, 976);
            // 
            // Gc.EmbeddedNavigator
            // 
            this.Gc.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(6, 6);
            this.Gc.MainView = this.Gv;
            this.Gc.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(1410, 960);
            this.Gc.TabIndex = 0;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.DetailHeight = 431;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsEditForm.PopupEditFormWidth = 933;
            this.Gv.OptionsView.RowAutoHeight = true;
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.TxtCategoryName);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(2, 2);
            this.layoutControl1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1830, 972);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // TxtCategoryName
            // 
            this.TxtCategoryName.Location = new System.Drawing.Point(1428, 12);
            this.TxtCategoryName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtCategoryName.Name = "TxtCategoryName";
            this.TxtCategoryName.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtCategoryName.Properties.Appearance.Options.UseFont = true;
            this.TxtCategoryName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtCategoryName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtCategoryName.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtCategoryName.Size = new System.Drawing.Size(303, 38);
            this.TxtCategoryName.StyleController = this.layoutControl1;
            this.TxtCategoryName.TabIndex = 4;
            this.TxtCategoryName.EditValueChanged += new System.EventHandler(this.TxtCategoryName_EditValueChanged);
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.emptySpaceItem1,
            this.layoutControlGroup1});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1830, 972);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.Gc;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(1416, 966);
            this.layoutControlItem1.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.Location = new System.Drawing.Point(1416, 56);
            this.emptySpaceItem1.MaxSize = new System.Drawing.Size(408, 0);
            this.emptySpaceItem1.MinSize = new System.Drawing.Size(408, 13);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(408, 910);
            this.emptySpaceItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.LycName});
            this.layoutControlGroup1.Location = new System.Drawing.Point(1416, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.layoutControlGroup1.Size = new System.Drawing.Size(408, 56);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // LycName
            // 
            this.LycName.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LycName.AppearanceItemCaption.Options.UseFont = true;
            this.LycName.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LycName.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.LycName.Control = this.TxtCategoryName;
            this.LycName.Location = new System.Drawing.Point(0, 0);
            this.LycName.Name = "LycName";
            this.LycName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.LycName.Size = new System.Drawing.Size(394, 42);
            this.LycName.Text = "اسم الفئة";
            // 
            // BgwLoad
            // 
            this.BgwLoad.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwLoad_DoWork);
            this.BgwLoad.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwLoad_RunWorkerCompleted);
            // 
            // BgwSave
            // 
            this.BgwSave.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwSave_DoWork);
            this.BgwSave.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwSave_RunWorkerCompleted);
            // 
            // BgwEdit
            // 
            this.BgwEdit.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwEdit_DoWork);
            this.BgwEdit.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwEdit_RunWorkerCompleted);
            // 
            // barButtonItem1
            // 
            this.barButtonItem1.Name = "BtnUndo";
            // 
            // barButtonItem2
            // 
            this.barButtonItem2.Caption = "جديد";
            this.barButtonItem2.Id = 10;
            this.barButtonItem2.Name = "BtnNw";
            // 
            // BtnNw
            // 
            this.BtnNw.Caption = "جديد";
            this.BtnNw.Id = 11;
            this.BtnNw.Name = "BtnNw";
            this.BtnNw.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.BtnNew_ItemClick);
            // 
            // BtnFakeSave
            // 
            this.BtnFakeSave.Caption = "حفظ فرعي";
            this.BtnFakeSave.Id = 5;
            this.BtnFakeSave.Name = "BtnFakeSave";
            this.BtnFakeSave.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            // 
            // BgwDelete
            // 
            this.BgwDelete.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwDelete_DoWork);
            this.BgwDelete.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwDelete_RunWorkerCompleted);
            // 
            // FrmItemCat
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1834, 1066);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.MaximizeBox = false;
            this.Name = "FrmItemCat";
            this.Text = "اصناف الادوية والطب";
            this.Load += new System.EventHandler(this.FrmItemCat_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TxtCategoryName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycName)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void FrmItemCat_KeyDown(object sender, KeyEventArgs e)
        {
            // Only plain keys act; any Ctrl, Alt or Shift combination passes through unhandled.
            if (e.Control || e.Alt || e.Shift) return;
            if (e.KeyCode == Keys.F3)
            {
                // Handled and SuppressKeyPress keep the shortcut key from also reaching the
                // focused editor.
                BtnSave.PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F2)
            {
                BtnNew.PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F5)
            {
                BtnUpdate.PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Escape closes the form directly.
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void FrmItemCat_Load(object sender, EventArgs e)
        {
            // The first load is not started here but handed to RunDelayed with LoadDataFast as the
            // callback.
            MelroliaUiPerformanceHelper.RunDelayed(
                this,
                "ItemCategoryForm.Load",
                LoadDataFast,
                delayMs: 500,
                slowThresholdMs: 700);
        }

        private void LoadDataFast()
        {
            // RunWorkerAsync throws InvalidOperationException on a busy worker, so a load already
            // running is left alone.
            if (!BgwLoad.IsBusy)
                BgwLoad.RunWorkerAsync();
        }

        #endregion

        #region Controls Declaration

        /// <summary>
        /// The grid and its view; Gv_FormSetup replaces the view's columns at runtime.
        /// </summary>
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        private DevExpress.XtraEditors.TextEdit TxtCategoryName;
        private DevExpress.XtraLayout.LayoutControlItem LycName;
        /// <summary>
        /// The four workers' DoWork and RunWorkerCompleted handlers are wired in
        /// InitializeComponent; they pass results only through xCategory and AppSettings2.Default.
        /// </summary>
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private System.ComponentModel.BackgroundWorker BgwSave;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private System.ComponentModel.BackgroundWorker BgwEdit;
        private DevExpress.XtraBars.BarButtonItem barButtonItem1;
        private DevExpress.XtraBars.BarButtonItem barButtonItem2;
        /// <summary>
        /// Its ItemClick is wired in the designer to the same BtnNew_ItemClick handler as BtnNew.
        /// </summary>
        private DevExpress.XtraBars.BarButtonItem BtnNw;
        private DevExpress.XtraBars.BarButtonItem BtnFakeSave;
        private System.ComponentModel.IContainer components;
        private System.ComponentModel.BackgroundWorker BgwDelete;
        #endregion
    }
}
