/*
 * Shows and edits the barcodes of one item unit in an editable grid. The caller sets ItemUnitID
 * and the display properties before showing the form. Load builds the grid and fetches rows
 * through Item, optionally keeping only active ones. Grid edits, toolbar buttons and the per-row
 * delete button all end in SaveAllChanges, DeleteSelected or the set-primary call. Each of these
 * writes to the database and then reloads the grid from scratch, restoring focus to the barcode
 * that was selected before.
 */
using System;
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
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Items
{
    public class FrmItemUnitBarcodes : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// True only while Load runs, so the CheckedChanged handler of ChkShowInactive does not
        /// reload data before the grid is configured.
        /// </summary>
        private bool _loading;
        private IContainer components;
        private BarManager barManager1;
        private Bar barTools;
        private Bar barInfo;
        private BarDockControl barDockControlTop;
        private BarDockControl barDockControlBottom;
        private BarDockControl barDockControlLeft;
        private BarDockControl barDockControlRight;
        private BarButtonItem BtnNew;
        private BarButtonItem BtnSave;
        private BarButtonItem BtnDelete;
        private BarButtonItem BtnRefresh;
        private BarButtonItem BtnSetPrimary;
        private BarButtonItem BtnClose;
        private BarStaticItem LblInfo;
        private PanelControl panelTop;
        private LabelControl LblUnitCaption;
        private TextEdit TxtUnitInfo;
        private LabelControl LblMainCaption;
        private TextEdit TxtMainBarcode;
        private CheckEdit ChkShowInactive;
        private GridControl GcMain;
        private GridView GvMain;
        private AlertControl alertControl1;

        /// <summary>
        /// Data-access object for every barcode read and write, including the raw SQL update that
        /// goes through its xClsDb.
        /// </summary>
        private readonly Item xItem = new Item();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        /// <summary>
        /// Table returned by the last fetch; when the active-only filter is on, the grid is bound
        /// to a filtered copy instead of this table.
        /// </summary>
        private DataTable _dt = new DataTable();

        /// <summary>
        /// Must be positive before Load, otherwise LoadData only shows an alert and binds nothing;
        /// new rows and all saves use this value.
        /// </summary>
        public int ItemUnitID { get; set; }
        public int ItemID { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        /// <summary>
        /// Only displayed in TxtMainBarcode at load; BtnSetPrimary overwrites it, so a caller can
        /// read the new primary barcode after the form closes.
        /// </summary>
        public string MainBarcode { get; set; } = string.Empty;

        /// <summary>
        /// When true, Load hides both bars, so the grid can only be driven through its own editing
        /// and the per-row delete button.
        /// </summary>
        public bool EmbeddedMode { get; set; }

        /// <summary>
        /// The view permission is checked after the form is already shown, using the same key that
        /// the form's Name and log entries carry.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!PermissionUI.EnsureCanView("frm_item_item_unit_barcodes", this))
            {
                // Close is queued with BeginInvoke instead of called directly, so it runs after
                // OnShown has finished.
                BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Button and checkbox handlers are attached here; the Load handler is attached inside
        /// InitializeComponent, and the grid event handlers are attached in ConfigureGrid.
        /// </summary>
        public FrmItemUnitBarcodes()
        {
            InitializeComponent();

            BtnNew.ItemClick += BtnNew_ItemClick;
            BtnSave.ItemClick += BtnSave_ItemClick;
            BtnDelete.ItemClick += BtnDelete_ItemClick;
            BtnRefresh.ItemClick += BtnRefresh_ItemClick;
            BtnSetPrimary.ItemClick += BtnSetPrimary_ItemClick;
            BtnClose.ItemClick += BtnClose_ItemClick;
            ChkShowInactive.CheckedChanged += ChkShowInactive_CheckedChanged;
            alertControl1.BeforeFormShow += AlertControl1_BeforeFormShow;
        }

        /// <summary>
        /// Sets the title and fonts, applies embedded mode, fills the two read-only header boxes,
        /// then configures the grid before loading data. LoadData binds to the columns that
        /// ConfigureGrid created, so that order matters.
        /// </summary>
        private void FrmItemUnitBarcodes_Load(object sender, EventArgs e)
        {
            try
            {
                _loading = true;
                Text = "مدیریت بارکدهای واحد کالا";
                Font = new Font(ClsMain.MainFontFamily, 9f, FontStyle.Regular);
                ApplyFontSettings();

                // The bars and the panel are null-checked, although InitializeComponent has
                // already created them.
                if (EmbeddedMode)
                {
                    if (barTools != null) barTools.Visible = false;
                    if (barInfo != null) barInfo.Visible = false;
                    if (panelTop != null) panelTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
                }

                TxtUnitInfo.Text = BuildUnitInfoText();
                TxtMainBarcode.Text = (MainBarcode ?? string.Empty).Trim();

                ConfigureGrid();
                LoadData();
            }
            finally
            {
                // Reset in finally, so a failure during load still lets later checkbox toggles
                // reload.
                _loading = false;
            }
        }

        /// <summary>
        /// Builds the text for the unit box. For example, unit 12 of item 5, with an empty ItemName
        /// and UnitName, gives the unit ID followed by a generic item label with "#5" and no unit
        /// part. A blank UnitName drops the whole unit segment, separator included.
        /// </summary>
        private string BuildUnitInfoText()
        {
            var itemLabel = string.IsNullOrWhiteSpace(ItemName) ? $"کالا #{ItemID}" : ItemName;
            var unitLabel = string.IsNullOrWhiteSpace(UnitName) ? string.Empty : $" | واحد: {UnitName}";
            return $"ID واحد: {ItemUnitID} | {itemLabel}{unitLabel}";
        }

        /// <summary>
        /// The tree-wide font pass runs first and is then overridden with bold for the two
        /// read-only boxes and their captions, so this order must be kept.
        /// </summary>
        private void ApplyFontSettings()
        {
            ApplyFontToControlTree(this);

            TxtUnitInfo.Properties.Appearance.Font = new Font(ClsMain.MainFontFamily, 9f, FontStyle.Bold);
            TxtUnitInfo.Properties.Appearance.Options.UseFont = true;

            TxtMainBarcode.Properties.Appearance.Font = new Font(ClsMain.MainFontFamily, 9f, FontStyle.Bold);
            TxtMainBarcode.Properties.Appearance.Options.UseFont = true;

            LblUnitCaption.Appearance.Font = new Font(ClsMain.MainFontFamily, 9f, FontStyle.Bold);
            LblUnitCaption.Appearance.Options.UseFont = true;
            LblMainCaption.Appearance.Font = new Font(ClsMain.MainFontFamily, 9f, FontStyle.Bold);
            LblMainCaption.Appearance.Options.UseFont = true;

            ChkShowInactive.Properties.Appearance.Font = new Font(ClsMain.MainFontFamily, 9f);
            ChkShowInactive.Properties.Appearance.Options.UseFont = true;
        }

        /// <summary>
        /// Recursively swaps every control's font family to the main family and keeps each
        /// control's own size and style.
        /// </summary>
        private void ApplyFontToControlTree(Control parent)
        {
            if (parent == null)
            {
                return;
            }

            var currentFont = parent.Font;
            // A control with no font falls back to 9 points and Regular style.
            var fontSize = currentFont?.Size > 0 ? currentFont.Size : 9f;
            var fontStyle = currentFont?.Style ?? FontStyle.Regular;

            try
            {
                // An ArgumentException from building the font is swallowed, so that control keeps
                // its old font and recursion still reaches its children.
                parent.Font = new Font(ClsMain.MainFontFamily, fontSize, fontStyle);
            }
            catch (ArgumentException)
            {
            }

            foreach (Control child in parent.Controls)
            {
                ApplyFontToControlTree(child);
            }
        }

        /// <summary>
        /// Rebuilds all grid columns and options inside Begin/EndUpdate, so the view repaints once.
        /// It is safe to call more than once, because columns are cleared and handlers are detached
        /// before they are attached again.
        /// </summary>
        private void ConfigureGrid()
        {
            var view = GvMain;
            view.BeginUpdate();
            try
            {
                // Clearing removes the columns the designer may have generated, so only the
                // columns added below exist.
                view.Columns.Clear();

                view.OptionsView.NewItemRowPosition = NewItemRowPosition.Top;
                view.NewItemRowText = "کلیک کنید برای افزودن بارکد جدید...";
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsBehavior.Editable = true;
                view.OptionsNavigation.AutoFocusNewRow = true;
                view.OptionsBehavior.EditorShowMode = EditorShowMode.Click;

                view.Appearance.HeaderPanel.Font = new Font(ClsMain.MainFontFamily, 9f, FontStyle.Bold);
                view.Appearance.HeaderPanel.Options.UseFont = true;
                view.Appearance.Row.Font = new Font(ClsMain.MainFontFamily, 9f);
                view.Appearance.Row.Options.UseFont = true;
                view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
                view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

                // ID and ItemUnitID are bound but hidden; SaveAllChanges needs ID to tell new rows
                // (ID 0 or null) from stored ones.
                view.Columns.AddVisible("ID", "ID").Visible = false;
                view.Columns.AddVisible("ItemUnitID", "ItemUnitID").Visible = false;

                view.Columns.AddVisible("Barcode", "بارکد").Width = 260;
                var colIsMain = view.Columns.AddVisible("IsMain", "اصلی");
                colIsMain.Width = 70;
                var colActive = view.Columns.AddVisible("IsActive", "فعال");
                colActive.Width = 70;
                view.Columns.AddVisible("Description", "توضیحات").Width = 220;

                var colCreated = view.Columns.AddVisible("CreatedAt", "تاریخ ایجاد");
                colCreated.OptionsColumn.AllowEdit = false;
                colCreated.Width = 140;

                var colUpdated = view.Columns.AddVisible("UpdatedAt", "تاریخ ویرایش");
                colUpdated.OptionsColumn.AllowEdit = false;
                colUpdated.Width = 140;

                // One check editor is shared by IsMain and IsActive. IsMain is read-only, so the
                // primary barcode can only change through BtnSetPrimary.
                var chk = new RepositoryItemCheckEdit();
                GcMain.RepositoryItems.Add(chk);
                colIsMain.ColumnEdit = chk;
                colActive.ColumnEdit = chk;
                colIsMain.OptionsColumn.AllowEdit = false;

                // The button editor has its text disabled, so the cell only acts as a click
                // target; its click deletes the focused row, not necessarily the clicked one if
                // focus differs.
                var btn = new RepositoryItemButtonEdit
                {
                    TextEditStyle = TextEditStyles.DisableTextEditor
                };
                btn.Buttons[0].Kind = DevExpress.XtraEditors.Controls.ButtonPredefines.Right;
                btn.ButtonClick += RepoDelete_ButtonClick;
                GcMain.RepositoryItems.Add(btn);

                // The Delete field has no column in the data table; it only hosts the button.
                var colDelete = view.Columns.AddVisible("Delete", "حذف");
                colDelete.ColumnEdit = btn;
                colDelete.Width = 60;
                colDelete.MinWidth = 60;
                colDelete.OptionsColumn.FixedWidth = true;
                colDelete.ShowButtonMode = ShowButtonModeEnum.ShowAlways;

                // Each handler is removed before it is added, so repeated ConfigureGrid calls do
                // not fire handlers twice.
                view.InitNewRow -= GvMain_InitNewRow;
                view.InitNewRow += GvMain_InitNewRow;
                view.ValidatingEditor -= GvMain_ValidatingEditor;
                view.ValidatingEditor += GvMain_ValidatingEditor;
                view.InvalidRowException -= GvMain_InvalidRowException;
                view.InvalidRowException += GvMain_InvalidRowException;
                view.RowUpdated -= GvMain_RowUpdated;
                view.RowUpdated += GvMain_RowUpdated;
                view.CellValueChanged -= GvMain_CellValueChanged;
                view.CellValueChanged += GvMain_CellValueChanged;

                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "configure i tem unit barcodes", 100);
            }
            finally
            {
                view.EndUpdate();
            }
        }

        /// <summary>
        /// Fetches fresh rows for the unit, makes sure every expected column exists, binds either
        /// the full table or an active-only copy, then updates the row count.
        /// </summary>
        private void LoadData()
        {
            if (ItemUnitID <= 0)
            {
                xClsMain.ShowValidationAlert("شناسه واحد کالا نامعتبر است.");
                return;
            }

            _dt = xItem.Data_Get_ItemUnitBarcodes(ItemUnitID);
            // Missing columns are added so the grid columns and the InitNewRow defaults always
            // find their fields, even on an empty result.
            EnsureGridColumns();

            // Optional filter: only active
            if (!ChkShowInactive.Checked)
            {
                // With the checkbox off, only rows whose IsActive converts to true are shown.
                BuildActiveOnlyDataSource();
            }
            else
            {
                GcMain.DataSource = _dt;
            }

            MelroliaUiPerformanceHelper.SafeBestFitColumns(GvMain, "reload item unit barcodes grid", 100);
            UpdateInfoCounters();
        }

        /// <summary>
        /// The selected barcode is read before LoadData replaces the data source, because the
        /// focused row is lost when the grid rebinds.
        /// </summary>
        private void ReloadGridAndRestoreSelection()
        {
            var selectedBarcode = GetSelectedBarcode();
            LoadData();

            if (!string.IsNullOrWhiteSpace(selectedBarcode))
            {
                FocusByBarcode(selectedBarcode);
            }
        }

        /// <summary>
        /// Adds any of the eight expected columns that are absent, with fixed types. A null table
        /// is replaced by an empty one first.
        /// </summary>
        private void EnsureGridColumns()
        {
            if (_dt == null)
            {
                _dt = new DataTable();
            }

            if (!_dt.Columns.Contains("ID"))
            {
                _dt.Columns.Add("ID", typeof(int));
            }

            if (!_dt.Columns.Contains("ItemUnitID"))
            {
                _dt.Columns.Add("ItemUnitID", typeof(int));
            }

            if (!_dt.Columns.Contains("Barcode"))
            {
                _dt.Columns.Add("Barcode", typeof(string));
            }

            if (!_dt.Columns.Contains("IsMain"))
            {
                _dt.Columns.Add("IsMain", typeof(bool));
            }

            if (!_dt.Columns.Contains("IsActive"))
            {
                _dt.Columns.Add("IsActive", typeof(bool));
            }

            if (!_dt.Columns.Contains("Description"))
            {
                _dt.Columns.Add("Description", typeof(string));
            }

            if (!_dt.Columns.Contains("CreatedAt"))
            {
                _dt.Columns.Add("CreatedAt", typeof(DateTime));
            }

            if (!_dt.Columns.Contains("UpdatedAt"))
            {
                _dt.Columns.Add("UpdatedAt", typeof(DateTime));
            }
        }

        /// <summary>
        /// Builds a copy with the same schema that holds only active rows, and binds the grid to
        /// that copy. Edits made in this mode land in the copy, and SaveAllChanges reads whatever
        /// table is bound.
        /// </summary>
        private void BuildActiveOnlyDataSource()
        {
            if (_dt == null)
            {
                return;
            }

            // Clone copies the schema only; ImportRow then copies each kept row into the copy.
            var filtered = _dt.Clone();
            foreach (DataRow row in _dt.Rows)
            {
                if (ToBool(row["IsActive"]))
                {
                    filtered.ImportRow(row);
                }
            }

            GcMain.DataSource = filtered;
        }

        /// <summary>
        /// Null and DBNull give the fallback; anything else goes through Convert.ToInt32, which
        /// throws for text that is not a number.
        /// </summary>
        private int ToInt(object value, int fallback = 0)
        {
            if (value == null || value == DBNull.Value)
            {
                return fallback;
            }

            return Convert.ToInt32(value);
        }

        private string ToText(object value)
        {
            return (value?.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Converts database or grid values to bool. Null, DBNull and blank text give false; bool
        /// is used as is; a byte counts only when it equals 1. Text is tried as a boolean word and
        /// then as a number. For example, "True" gives true, "1" parses as decimal 1 and gives
        /// true, and "0.00" gives false.
        /// </summary>
        private bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is bool b)
            {
                return b;
            }

            // A byte value of 2 gives false here, unlike numeric text, where any non-zero number
            // gives true.
            if (value is byte by)
            {
                return by == 1;
            }

            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (text.Length == 0)
            {
                return false;
            }

            if (bool.TryParse(text, out var parsedBool))
            {
                return parsedBool;
            }

            // NumberStyles.Any with the invariant culture accepts signs, decimals and thousands
            // separators, so "-1" also counts as true.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedNumber))
            {
                return parsedNumber != 0m;
            }

            return text == "1";
        }

        /// <summary>
        /// Returns null when no data row is focused, for example on the new-item row before it gets
        /// a data row.
        /// </summary>
        private DataRow CurrentSelectedRow()
        {
            return GvMain?.GetFocusedDataRow();
        }

        private string GetSelectedBarcode()
        {
            var row = CurrentSelectedRow();
            return row != null ? ToText(row["Barcode"]) : string.Empty;
        }

        /// <summary>
        /// Scans the visible rows in display order and focuses the first whose trimmed Barcode
        /// matches, ignoring case. If nothing matches, focus is left where the reload put it.
        /// </summary>
        private void FocusByBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode) || GvMain == null)
            {
                return;
            }

            for (var i = 0; i < GvMain.RowCount; i++)
            {
                // Negative handles belong to non-data rows such as group rows, so they are
                // skipped.
                var handle = GvMain.GetVisibleRowHandle(i);
                if (handle < 0)
                {
                    continue;
                }

                var value = ToText(GvMain.GetRowCellValue(handle, "Barcode"));
                if (string.Equals(value, barcode, StringComparison.OrdinalIgnoreCase))
                {
                    GvMain.FocusedRowHandle = handle;
                    return;
                }
            }
        }

        /// <summary>
        /// Counts the rows of the bound table, so with the filter on, only active barcodes are
        /// counted; a source that is not a table shows 0.
        /// </summary>
        private void UpdateInfoCounters()
        {
            var count = 0;
            if (GcMain.DataSource is DataTable dt)
            {
                count = dt.Rows.Count;
            }

            LblInfo.Caption = $"تعداد رکورد: {count}";
        }

        /// <summary>
        /// Always writes the message to the status bar. A popup notification is shown only while
        /// the form is alive and has a handle, and a failing popup is logged as a warning instead
        /// of being thrown.
        /// </summary>
        private void SetResultText(string message)
        {
            LblInfo.Caption = message;
            if (alertControl1 == null || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            try
            {
                MelroliaNotificationService.Show("اطلاع", message, 5000);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "Item unit barcode notification",
                    "frm_item_item_unit_barcodes",
                    null,
                    "Item unit barcode notification could not be shown.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Adds a row through the grid, which raises InitNewRow to fill the defaults.
        /// </summary>
        private void BtnNew_ItemClick(object sender, ItemClickEventArgs e)
        {
            GvMain?.AddNewRow();
            GvMain?.Focus();
        }

        private void BtnSave_ItemClick(object sender, ItemClickEventArgs e)
        {
            SaveAllChanges();
        }

        private void BtnDelete_ItemClick(object sender, ItemClickEventArgs e)
        {
            DeleteSelected();
        }

        private void BtnRefresh_ItemClick(object sender, ItemClickEventArgs e)
        {
            ReloadGridAndRestoreSelection();
        }

        /// <summary>
        /// Asks for confirmation, makes the selected barcode the unit's primary one through Item,
        /// then mirrors the result in the property and the header box before reloading.
        /// </summary>
        private void BtnSetPrimary_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                var row = CurrentSelectedRow();
                if (row == null)
                {
                    xClsMain.ShowValidationAlert("ابتدا یک بارکد را انتخاب کنید.");
                    return;
                }

                var barcode = ToText(row["Barcode"]);
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    xClsMain.ShowValidationAlert("بارکد نامعتبر است.");
                    return;
                }

                var confirm = MessageBox.Show(
                    "آیا این بارکد به‌عنوان بارکد اصلی این واحد تنظیم شود؟\n" + barcode,
                    ClsMain.Str_Msg_Caption,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                // The database change happens first; MainBarcode and the box are updated only if
                // this call does not throw.
                xItem.SetPrimaryBarcodeForItemUnit(ItemUnitID, barcode);
                MainBarcode = barcode;
                TxtMainBarcode.Text = barcode;

                ReloadGridAndRestoreSelection();
                SetResultText("بارکد اصلی واحد با موفقیت بروزرسانی شد.");
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation errors recognised as user-facing show their own message; every other
                // exception is logged and shown as a generic error.
                xClsMain.ShowValidationAlert(ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "Set primary item unit barcode",
                    "frm_item_item_unit_barcodes",
                    null,
                    "Primary item unit barcode update failed.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("خطا در تغییر بارکد اصلی.");
            }
        }

        private void BtnClose_ItemClick(object sender, ItemClickEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Toggling the filter refetches from the database, so unsaved grid edits are replaced by
        /// stored data.
        /// </summary>
        private void ChkShowInactive_CheckedChanged(object sender, EventArgs e)
        {
            if (_loading)
            {
                return;
            }

            LoadData();
        }

        /// <summary>
        /// Fills defaults for a new grid row. ID is left empty, so ToInt gives 0 and SaveAllChanges
        /// inserts the row rather than updating it.
        /// </summary>
        private void GvMain_InitNewRow(object sender, InitNewRowEventArgs e)
        {
            var row = GvMain.GetDataRow(e.RowHandle);
            if (row == null)
            {
                return;
            }

            row["ItemUnitID"] = ItemUnitID;
            row["Barcode"] = string.Empty;
            row["IsMain"] = false;
            row["IsActive"] = true;
            row["Description"] = string.Empty;
        }

        /// <summary>
        /// Validates only the Barcode cell: the trimmed value must not be empty and must not equal,
        /// ignoring case, the barcode of any other non-deleted row in the bound table.
        /// </summary>
        private void GvMain_ValidatingEditor(object sender, BaseContainerValidateEditorEventArgs e)
        {
            if (!(sender is GridView view))
            {
                return;
            }

            if (view.FocusedColumn == null)
            {
                return;
            }

            if (view.FocusedColumn.FieldName == "Barcode")
            {
                // The value is trimmed before both checks, so "  " counts as empty and " A1 "
                // matches "a1".
                var barcode = (e.Value?.ToString() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    e.Valid = false;
                    e.ErrorText = "بارکد نباید خالی باشد.";
                    return;
                }

                var currentRow = view.GetDataRow(view.FocusedRowHandle);
                var hasDuplicate = false;
                if (GcMain.DataSource is DataTable dt)
                {
                    // The row being edited is excluded, so saving a row with its own unchanged
                    // barcode is not treated as a duplicate.
                    hasDuplicate = dt.AsEnumerable()
                        .Where(r => r.RowState != DataRowState.Deleted)
                        .Where(r => r != currentRow)
                        .Any(r => string.Equals(ToText(r["Barcode"]), barcode, StringComparison.OrdinalIgnoreCase));
                }

                if (hasDuplicate)
                {
                    e.Valid = false;
                    e.ErrorText = "در همین واحد، این بارکد قبلا ثبت شده است.";
                }
            }
        }

        /// <summary>
        /// NoAction keeps the invalid row in edit mode and suppresses the grid's own error dialog;
        /// the editor's ErrorText is still shown.
        /// </summary>
        private void GvMain_InvalidRowException(object sender, InvalidRowExceptionEventArgs e)
        {
            // اجازه ادامه ویرایش
            e.ExceptionMode = ExceptionMode.NoAction;
        }

        /// <summary>
        /// Every committed grid row triggers a save of all rows of the bound table, followed by a
        /// full reload.
        /// </summary>
        private void GvMain_RowUpdated(object sender, RowObjectEventArgs e)
        {
            SaveAllChanges();
        }

        private void GvMain_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
        }

        /// <summary>
        /// Whichever row has focus is deleted, through the same checks as the toolbar button.
        /// </summary>
        private void RepoDelete_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            DeleteSelected();
        }

        /// <summary>
        /// Writes every row of the bound table to the database, then reloads. A row with ID 0 or
        /// null is inserted and gets its new ID; any other row is updated by ID. Deleted rows and
        /// rows with a blank barcode are skipped silently.
        /// </summary>
        private void SaveAllChanges()
        {
            try
            {
                if (GcMain.DataSource == null)
                {
                    return;
                }

                // Closing the editor and posting the current row first makes the DataRow hold the
                // value still being typed.
                GvMain.CloseEditor();
                GvMain.UpdateCurrentRow();

                if (!(GcMain.DataSource is DataTable currentTable))
                {
                    return;
                }

                // The rows are copied to a list before the loop, so the loop walks a fixed
                // snapshot while it writes ID values into rows.
                var rows = currentTable.Rows.Cast<DataRow>().ToList();
                foreach (var row in rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    var id = ToInt(row["ID"]);
                    var barcode = ToText(row["Barcode"]);
                    var isActive = ToBool(row["IsActive"]);
                    var description = ToText(row["Description"]);

                    // A blank barcode is neither inserted nor updated, so a new row left empty is
                    // discarded by the reload below.
                    if (string.IsNullOrWhiteSpace(barcode))
                    {
                        continue;
                    }

                    // New rows are always added as non-primary; the primary flag only changes
                    // through BtnSetPrimary.
                    if (id <= 0)
                    {
                        var newId = xItem.AddItemUnitBarcode(
                            itemUnitId: ItemUnitID,
                            barcode: barcode,
                            isPrimary: false,
                            notes: description);

                        // An inactive new row takes two calls: it is inserted first, and then its
                        // active flag is cleared under the new ID.
                        if (!isActive)
                        {
                            xItem.SetItemUnitBarcodeActive(newId, false);
                        }

                        row["ID"] = newId;
                        row["ItemUnitID"] = ItemUnitID;
                    }
                    else
                    {
                        // Existing rows get barcode, active flag and description rewritten; IsMain
                        // is never written from the grid.
                        UpdateItemUnitBarcodeBy(id, barcode, isActive, description);
                    }
                }

                // The reload replaces the bound table, so the ID values written above only matter
                // until this point.
                ReloadGridAndRestoreSelection();
                SetResultText("تغییرات بارکدها با موفقیت ذخیره شد.");
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                xClsMain.ShowValidationAlert(ex.Message);
            }
            catch (ArgumentException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                xClsMain.ShowValidationAlert(ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "Save item unit barcodes",
                    "frm_item_item_unit_barcodes",
                    null,
                    "Item unit barcode save failed.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("خطا در ذخیره‌سازی تغییرات بارکدها.");
            }
        }

        /// <summary>
        /// A parameterized UPDATE on the barcode table by primary key; a null description is stored
        /// as an empty string, and an ID that matches no row changes nothing.
        /// </summary>
        private void UpdateItemUnitBarcodeBy(int id, string barcode, bool isActive, string description)
        {
            xItem.xClsDb.RunSql(
                "UPDATE tmp_item_unit_barcodes SET Barcode = @Barcode, IsActive = @IsActive, Description = @Description WHERE ID = @ID;",
                new MySqlParameter("@Barcode", barcode),
                new MySqlParameter("@IsActive", isActive),
                new MySqlParameter("@Description", description ?? string.Empty),
                new MySqlParameter("@ID", id));
        }

        /// <summary>
        /// Deletes the focused barcode after confirmation. A stored row is deleted in the database;
        /// a row never saved is only removed from the grid. The grid is then reloaded.
        /// </summary>
        private void DeleteSelected()
        {
            try
            {
                var row = CurrentSelectedRow();
                if (row == null)
                {
                    xClsMain.ShowValidationAlert("ابتدا یک بارکد را انتخاب کنید.");
                    return;
                }

                var id = ToInt(row["ID"]);
                var barcode = ToText(row["Barcode"]);

                // The primary barcode is refused before anything else, so the unit always keeps
                // its main barcode.
                if (ToBool(row["IsMain"]))
                {
                    xClsMain.ShowValidationAlert("امکان حذف بارکد اصلی وجود ندارد. ابتدا بارکد دیگری را به عنوان اصلی تعیین کنید.");
                    return;
                }

                // A row with a blank barcode is rejected, so an unsaved empty new row cannot be
                // removed through this method.
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    xClsMain.ShowValidationAlert("بارکد نامعتبر است.");
                    return;
                }

                var confirm = MessageBox.Show(
                    "آیا از حذف این بارکد مطمئن هستید؟\n" + barcode,
                    ClsMain.Str_Msg_Caption_Warning,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                // ID above 0 means the row exists in the database; otherwise it exists only in the
                // grid.
                if (id > 0)
                {
                    xItem.DeleteItemUnitBarcode(id);
                }
                else
                {
                    GvMain.DeleteRow(GvMain.FocusedRowHandle);
                }

                // The reload refetches from the database, so other unsaved rows in the grid are
                // dropped as well.
                ReloadGridAndRestoreSelection();
                SetResultText("بارکد با موفقیت حذف شد.");
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "Delete item unit barcode",
                    "frm_item_item_unit_barcodes",
                    null,
                    "Item unit barcode delete failed.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("خطا در حذف بارکد.");
            }
        }

        /// <summary>
        /// Places each alert window 20 pixels in from the bottom-right corner of this form instead
        /// of the default position.
        /// </summary>
        private void AlertControl1_BeforeFormShow(object sender, AlertFormEventArgs e)
        {
            e.AlertForm.Location = new Point(Right - e.AlertForm.Width - 20, Bottom - e.AlertForm.Height - 20);
        }

        /// <summary>
        /// Disposes the designer container, which owns the bar manager and the alert control.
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
        /// Designer layout with a right-to-left form. It also wires the Load handler and sets the
        /// form's Name to the same key used for the permission check and for logging.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new BarManager(components);
            barTools = new Bar();
            BtnNew = new BarButtonItem();
            BtnSave = new BarButtonItem();
            BtnDelete = new BarButtonItem();
            BtnRefresh = new BarButtonItem();
            BtnSetPrimary = new BarButtonItem();
            BtnClose = new BarButtonItem();
            barInfo = new Bar();
            LblInfo = new BarStaticItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlLeft = new BarDockControl();
            barDockControlRight = new BarDockControl();
            panelTop = new PanelControl();
            ChkShowInactive = new CheckEdit();
            TxtMainBarcode = new TextEdit();
            LblMainCaption = new LabelControl();
            TxtUnitInfo = new TextEdit();
            LblUnitCaption = new LabelControl();
            GcMain = new GridControl();
            GvMain = new GridView();
            alertControl1 = new AlertControl(components);
            ((ISupportInitialize)barManager1).BeginInit();
            ((ISupportInitialize)panelTop).BeginInit();
            panelTop.SuspendLayout();
            ((ISupportInitialize)ChkShowInactive.Properties).BeginInit();
            ((ISupportInitialize)TxtMainBarcode.Properties).BeginInit();
            ((ISupportInitialize)TxtUnitInfo.Properties).BeginInit();
            ((ISupportInitialize)GcMain).BeginInit();
            ((ISupportInitialize)GvMain).BeginInit();
            SuspendLayout();

            // barManager1
            barManager1.Bars.AddRange(new Bar[] { barTools, barInfo });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { BtnNew, BtnSave, BtnDelete, BtnRefresh, BtnSetPrimary, BtnClose, LblInfo });
            barManager1.MaxItemId = 20;
            barManager1.StatusBar = barInfo;

            // barTools
            barTools.BarAppearance.Normal.Font = new Font(ClsMain.MainFontFamily, 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            barTools.BarAppearance.Normal.Options.UseFont = true;
            barTools.BarName = "Tools";
            barTools.DockCol = 0;
            barTools.DockRow = 0;
            barTools.DockStyle = BarDockStyle.Top;
            barTools.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(BtnNew),
                new LinkPersistInfo(BtnSave),
                new LinkPersistInfo(BtnDelete),
                new LinkPersistInfo(BtnRefresh),
                new LinkPersistInfo(BtnSetPrimary),
                new LinkPersistInfo(BtnClose)
            });
            barTools.OptionsBar.AllowQuickCustomization = false;
            barTools.OptionsBar.DrawDragBorder = false;
            barTools.OptionsBar.UseWholeRow = true;
            barTools.Text = "Tools";

            // BtnNew
            BtnNew.Caption = "جدید";
            BtnNew.Id = 0;
            BtnNew.Name = "BtnNew";
            BtnNew.PaintStyle = BarItemPaintStyle.CaptionGlyph;

            // BtnSave
            BtnSave.Caption = "ذخیره";
            BtnSave.Id = 1;
            BtnSave.Name = "BtnSave";
            BtnSave.PaintStyle = BarItemPaintStyle.CaptionGlyph;

            // BtnDelete
            BtnDelete.Caption = "حذف بارکد";
            BtnDelete.Id = 2;
            BtnDelete.Name = "BtnDelete";
            BtnDelete.PaintStyle = BarItemPaintStyle.CaptionGlyph;

            // BtnRefresh
            BtnRefresh.Caption = "بازخوانی";
            BtnRefresh.Id = 3;
            BtnRefresh.Name = "BtnRefresh";
            BtnRefresh.PaintStyle = BarItemPaintStyle.CaptionGlyph;

            // BtnSetPrimary
            BtnSetPrimary.Caption = "تعیین به عنوان اصلی";
            BtnSetPrimary.Id = 4;
            BtnSetPrimary.Name = "BtnSetPrimary";
            BtnSetPrimary.PaintStyle = BarItemPaintStyle.CaptionGlyph;

            // BtnClose
            BtnClose.Caption = "بستن";
            BtnClose.Id = 5;
            BtnClose.Name = "BtnClose";
            BtnClose.PaintStyle = BarItemPaintStyle.CaptionGlyph;

            // barInfo
            barInfo.BarAppearance.Normal.Font = new Font(ClsMain.MainFontFamily, 9F);
            barInfo.BarAppearance.Normal.Options.UseFont = true;
            barInfo.BarName = "Status bar";
            barInfo.CanDockStyle = BarCanDockStyle.Bottom;
            barInfo.DockCol = 0;
            barInfo.DockRow = 0;
            barInfo.DockStyle = BarDockStyle.Bottom;
            barInfo.LinksPersistInfo.AddRange(new LinkPersistInfo[] { new LinkPersistInfo(LblInfo) });
            barInfo.OptionsBar.AllowQuickCustomization = false;
            barInfo.OptionsBar.DrawDragBorder = false;
            barInfo.OptionsBar.UseWholeRow = true;
            barInfo.Text = "Status bar";

            // LblInfo
            LblInfo.Caption = "آماده";
            LblInfo.Id = 6;
            LblInfo.Name = "LblInfo";

            // barDockControlTop
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Margin = new Padding(4, 3, 4, 3);
            barDockControlTop.Size = new Size(988, 45);

            // barDockControlBottom
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new Point(0, 419);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Margin = new Padding(4, 5, 4, 5);
            barDockControlBottom.Size = new Size(988, 45);

            // barDockControlLeft
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new Point(0, 45);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Margin = new Padding(4, 5, 4, 5);
            barDockControlLeft.Size = new Size(0, 374);

            // barDockControlRight
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new Point(988, 45);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Margin = new Padding(4, 5, 4, 5);
            barDockControlRight.Size = new Size(0, 374);

            // panelTop
            panelTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            panelTop.Controls.Add(ChkShowInactive);
            panelTop.Controls.Add(TxtMainBarcode);
            panelTop.Controls.Add(LblMainCaption);
            panelTop.Controls.Add(TxtUnitInfo);
            panelTop.Controls.Add(LblUnitCaption);
            panelTop.Dock = DockStyle.Top;
            panelTop.Location = new Point(0, 45);
            panelTop.Margin = new Padding(4, 5, 4, 5);
            panelTop.Name = "panelTop";
            panelTop.Size = new Size(988, 48);
            panelTop.TabIndex = 4;

            // ChkShowInactive
            ChkShowInactive.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ChkShowInactive.Location = new Point(21, 10);
            ChkShowInactive.Margin = new Padding(4, 3, 4, 3);
            ChkShowInactive.MenuManager = barManager1;
            ChkShowInactive.Name = "ChkShowInactive";
            ChkShowInactive.Properties.Appearance.Font = new Font(ClsMain.MainFontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ChkShowInactive.Properties.Appearance.Options.UseFont = true;
            ChkShowInactive.Properties.Caption = "نمایش بارکدهای غیرفعال";
            ChkShowInactive.Size = new Size(178, 24);
            ChkShowInactive.TabIndex = 4;

            // TxtMainBarcode
            TxtMainBarcode.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            TxtMainBarcode.Location = new Point(597, 7);
            TxtMainBarcode.Margin = new Padding(4, 3, 4, 3);
            TxtMainBarcode.MenuManager = barManager1;
            TxtMainBarcode.Name = "TxtMainBarcode";
            TxtMainBarcode.Properties.Appearance.Font = new Font(ClsMain.MainFontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            TxtMainBarcode.Properties.Appearance.Options.UseFont = true;
            TxtMainBarcode.Properties.ReadOnly = true;
            TxtMainBarcode.Size = new Size(298, 34);
            TxtMainBarcode.TabIndex = 3;

            // LblMainCaption
            LblMainCaption.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            LblMainCaption.Appearance.Font = new Font(ClsMain.MainFontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            LblMainCaption.Appearance.Options.UseFont = true;
            LblMainCaption.Location = new Point(904, 14);
            LblMainCaption.Margin = new Padding(4, 3, 4, 3);
            LblMainCaption.Name = "LblMainCaption";
            LblMainCaption.Size = new Size(72, 20);
            LblMainCaption.TabIndex = 2;
            LblMainCaption.Text = "بارکد اصلی:";

            // TxtUnitInfo
            TxtUnitInfo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            TxtUnitInfo.Location = new Point(205, 7);
            TxtUnitInfo.Margin = new Padding(4, 3, 4, 3);
            TxtUnitInfo.MenuManager = barManager1;
            TxtUnitInfo.Name = "TxtUnitInfo";
            TxtUnitInfo.Properties.Appearance.Font = new Font(ClsMain.MainFontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            TxtUnitInfo.Properties.Appearance.Options.UseFont = true;
            TxtUnitInfo.Properties.ReadOnly = true;
            TxtUnitInfo.Size = new Size(302, 34);
            TxtUnitInfo.TabIndex = 1;

            // LblUnitCaption
            LblUnitCaption.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            LblUnitCaption.Appearance.Font = new Font(ClsMain.MainFontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            LblUnitCaption.Appearance.Options.UseFont = true;
            LblUnitCaption.Location = new Point(517, 14);
            LblUnitCaption.Margin = new Padding(4, 3, 4, 3);
            LblUnitCaption.Name = "LblUnitCaption";
            LblUnitCaption.Size = new Size(56, 20);
            LblUnitCaption.TabIndex = 0;
            LblUnitCaption.Text = "واحد کالا:";

            // GcMain
            GcMain.Dock = DockStyle.Fill;
            GcMain.EmbeddedNavigator.Margin = new Padding(4, 3, 4, 3);
            GcMain.Location = new Point(0, 93);
            GcMain.MainView = GvMain;
            GcMain.Margin = new Padding(4, 5, 4, 5);
            GcMain.MenuManager = barManager1;
            GcMain.Name = "GcMain";
            GcMain.Size = new Size(988, 326);
            GcMain.TabIndex = 5;
            GcMain.ViewCollection.AddRange(new BaseView[] { GvMain });

            // GvMain
            GvMain.Appearance.HeaderPanel.Font = new Font(ClsMain.MainFontFamily, 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            GvMain.Appearance.HeaderPanel.Options.UseFont = true;
            GvMain.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            GvMain.Appearance.Row.Font = new Font(ClsMain.MainFontFamily, 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            GvMain.Appearance.Row.Options.UseFont = true;
            GvMain.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            GvMain.DetailHeight = 575;
            GvMain.GridControl = GcMain;
            GvMain.Name = "GvMain";
            GvMain.OptionsBehavior.EditorShowMode = EditorShowMode.Click;
            GvMain.OptionsEditForm.PopupEditFormWidth = 686;
            GvMain.OptionsNavigation.AutoFocusNewRow = true;
            GvMain.OptionsView.NewItemRowPosition = NewItemRowPosition.Top;
            GvMain.OptionsView.ShowGroupPanel = false;
            GvMain.OptionsView.ShowIndicator = false;

            // alertControl1
            alertControl1.ShowToolTips = false;

            // FrmItemUnitBarcodes
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(988, 464);
            Controls.Add(GcMain);
            Controls.Add(panelTop);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Margin = new Padding(4, 5, 4, 5);
            Name = "frm_item_item_unit_barcodes";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "بارکدهای واحد کالا";
            Load += FrmItemUnitBarcodes_Load;
            ((ISupportInitialize)barManager1).EndInit();
            ((ISupportInitialize)panelTop).EndInit();
            panelTop.ResumeLayout(false);
            panelTop.PerformLayout();
            ((ISupportInitialize)ChkShowInactive.Properties).EndInit();
            ((ISupportInitialize)TxtMainBarcode.Properties).EndInit();
            ((ISupportInitialize)TxtUnitInfo.Properties).EndInit();
            ((ISupportInitialize)GcMain).EndInit();
            ((ISupportInitialize)GvMain).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
