/*
 * Collects new stock items in a grid, either typed in by hand or imported from the first sheet of
 * an Excel file, and saves them in bulk through BulkQuickItemSaveService on a background worker.
 * When the form is built, BgwLoad loads the category, unit and store lookups and the next barcode
 * seed. Each new or imported row takes the category, unit and store picked in those lookups, and
 * can also get a sequential barcode and sale prices derived from percentage markups. On save, the
 * UI state is copied into fields on the UI thread, the service runs on BgwSave, and progress
 * appears in a flyout built in code. The grid, the import and the save all share one table,
 * xItem.Dt_Get, and rows the service reports back are removed from it after a successful save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using ExcelDataReader;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Items;

public class FrmItemsQuickAdd : DevExpress.XtraEditors.XtraForm
    {
        #region Fields
        private DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _saveOverlay;
        /// <summary>
        /// Token source for the running Excel import. Starting a new import cancels the previous
        /// source before replacing it, so a cancelled earlier import ends through
        /// OperationCanceledException.
        /// </summary>
        private System.Threading.CancellationTokenSource _importCts;
        /// <summary>
        /// Overlay shown over the grid while an import runs. It is closed and cleared in the
        /// finally block of ImportExcelFileAsync, even when the import fails.
        /// </summary>
        private DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _importOverlay;
        /// <summary>
        /// Set when the barcode seed query fails on a non-UI thread, where no alert can be shown.
        /// BgwLoad_RunWorkerCompleted shows the alert later on the UI thread and clears the flag.
        /// </summary>
        private bool _barcodeSeedFellBack;
        /// <summary>
        /// Permission record cached in OnShown. Until it is set, PR asks PermissionService for a
        /// fresh record on every access.
        /// </summary>
        private RalveDor.Permission.PermissionRecord _pr;
        private const string ThisForm = "FrmItemsQuickAdd";
        private ItemCategory xCategory = new ItemCategory();
        /// <summary>
        /// Trimmed unit name returned by the unit quick-add dialog and passed to InsertUnit.
        /// </summary>
        private string _lastQuickAddedUnit;
        /// <summary>
        /// Re-entrancy guard. It is true while the unit quick-add dialog is open, so a second
        /// ProcessNewValue raised meanwhile is swallowed instead of opening another dialog.
        /// </summary>
        private bool _unitQuickAddBusy;
        private readonly ClsMain xClsMain = ClsMain.Instance;
        private readonly Units xUnits = new Units();
        private readonly Stores xStores = new Stores();
        /// <summary>
        /// xItem.Dt_Get is the one table the grid is bound to, the import appends to and the save
        /// service reads. BuildItemsTable defines its columns.
        /// </summary>
        private readonly Item xItem = new Item();
        private string _lastQuickAddedCategory;
        /// <summary>
        /// Next barcode handed out when auto code is checked. BgwLoad fills it from the database,
        /// and each new grid row takes the current value and advances it by one.
        /// </summary>
        private string _nextBarcodeSeed = string.Empty;
        /// <summary>
        /// Percentage markups over the purchase price for the four sale prices. They load from
        /// settings in the constructor and are replaced by BtnPercentSet_Click. A value of zero
        /// leaves that sale price untouched.
        /// </summary>
        private decimal _percentSale1;
        private decimal _percentSale2;
        private decimal _percentSale3;
        private decimal _percentSale4;
        /// <summary>
        /// Copy of CkAutoCode taken in BtnSave_Click, so BgwSave_DoWork reads a plain field instead
        /// of touching a control from the worker thread.
        /// </summary>
        private bool _autoBarcodeEnabled;
        /// <summary>
        /// Default category, unit, store and item type, copied from the lookups at save time for
        /// the same cross-thread reason. An empty lookup becomes id 0 through ToInt.
        /// </summary>
        private int _snapCategoryId;
        private string _snapCategoryName;
        private int _snapUnitId;
        private string _snapUnitName;
        private int _snapStoreId;
        private string _snapStoreName;
        private int _snapItemType;
        /// <summary>
        /// Cleared at the start of every save.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        /// <summary>
        /// Saved and skipped counts, copied from each progress report and from the final result.
        /// ShowSaveErrorFlyout redraws them after a failure.
        /// </summary>
        private int _savedCount;
        private int _skippedCount;
        /// <summary>
        /// Count of rows that are not deleted when a save starts. UpdateSaveProgressUi falls back
        /// to it whenever a report carries a total of zero or less.
        /// </summary>
        private int _saveTotalCount;
        /// <summary>
        /// Overwritten in the constructor with the caption the designer set. The progress code
        /// appends " - n%" to it, and the hide timer restores it.
        /// </summary>
        private string _baseFormCaption = "شراء سريع";
        /// <summary>
        /// Bottom flyout plus its labels and progress bar, all created in code by
        /// EnsureSaveProgressUi rather than by the designer.
        /// </summary>
        private DevExpress.XtraEditors.PanelControl _saveProgressFlyout;
        private DevExpress.XtraEditors.LabelControl _lblSaveProgressTitle;
        private DevExpress.XtraEditors.LabelControl _lblSaveProgressStats;
        private DevExpress.XtraEditors.LabelControl _lblSaveProgressPercent;
        private DevExpress.XtraEditors.ProgressBarControl _prgSaveProgress;
        /// <summary>
        /// WinForms timer, so Tick runs on the UI thread. It hides the flyout 1600 ms after a save
        /// completes or fails.
        /// </summary>
        private Timer _saveProgressHideTimer;

        /// <summary>
        /// One entry per row handed back by the save service. RowIndex is the row's position in
        /// xItem.Dt_Get.Rows when the save started, and BgwSave_RunWorkerCompleted writes the item
        /// id, unit id, barcode and existing-item flag back into that row.
        /// </summary>
        public class RowUpdate
        {
            public int RowIndex { get; set; }
            public int ItemID { get; set; }
            public int ItemUnitID { get; set; }
            public string NewBarcode { get; set; }
            public bool UsedExistingItem { get; set; }
        }

        /// <summary>
        /// Outcome carried from the worker to BgwSave_RunWorkerCompleted. Only Status "ok" counts
        /// as success, and only then are Saved, Skipped, Errors and Updates read. Warnings is not
        /// read in this form.
        /// </summary>
        public class SaveResult
        {
            public string Status { get; set; }
            public int Saved { get; set; }
            public int Skipped { get; set; }
            public List<string> Errors { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
            public List<RowUpdate> Updates { get; set; } = new List<RowUpdate>();
        }
        #endregion

        public FrmItemsQuickAdd()
        {
            InitializeComponent();
            // ReportProgress throws unless WorkerReportsProgress is true, so these flags must be
            // set before BgwSave ever runs.
            BgwSave.WorkerReportsProgress = true;
            BgwSave.WorkerSupportsCancellation = true;
            BgwSave.ProgressChanged += BgwSave_ProgressChanged;
            // ExcelDataReader needs the code-pages encoding provider on modern .NET to decode
            // older .xls files. Registering it here means it is in place before any import runs.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // The table must have its columns before SetupGrid adds grid columns by field name and
            // before Gc is bound to it below.
            BuildItemsTable();
            SetupGrid();
            Gc.DataSource = xItem.Dt_Get;
            if (Gc.MainView is GridView view)
            {
                // Each handler is removed before it is added, which leaves exactly one
                // subscription. The designer already attached the BtnSave and BtnImportExcel Click
                // handlers, so without the removal those would fire twice.
                view.InitNewRow -= Gv_InitNewRow;
                view.InitNewRow += Gv_InitNewRow;
                view.CellValueChanged -= Gv_CellValueChanged;
                view.CellValueChanged += Gv_CellValueChanged;
            }
            BtnImportExcel.Click -= BtnImportExcel_Click;
            BtnImportExcel.Click += BtnImportExcel_Click;
            LkpCatItem.ProcessNewValue -= LkpCatItem_ProcessNewValue;
            LkpCatItem.ProcessNewValue += LkpCatItem_ProcessNewValue;
            LkpUnit.ProcessNewValue -= LkpUnit_ProcessNewValue;
            LkpUnit.ProcessNewValue += LkpUnit_ProcessNewValue;
            BtnSave.Click -= BtnSave_Click;
            BtnSave.Click += BtnSave_Click;
            // Lookups load asynchronously. Until BgwLoad completes, the three lookups have no
            // value, so Gv_InitNewRow rejects new rows for lacking defaults.
            if (!BgwLoad.IsBusy) BgwLoad.RunWorkerAsync();

            _percentSale1 = global::App.AppSettings2.Default.PercentSale1;
            _percentSale2 = global::App.AppSettings2.Default.PercentSale2;
            _percentSale3 = global::App.AppSettings2.Default.PercentSale3;
            _percentSale4 = global::App.AppSettings2.Default.PercentSale4;
            // Captured after InitializeComponent has set the caption from UiStrings.FormCaption,
            // which replaces the field initializer's value.
            _baseFormCaption = Text;
            // Builds the flyout hidden. The Resize handler keeps it pinned to the bottom edge as
            // the form changes size.
            EnsureSaveProgressUi();
            Resize += FrmItemsQuickAdd_Resize;
        }

        /// <summary>
        /// Goes to a pool thread only to honour cancellation, then moves the row copy back to the
        /// UI thread with Invoke, because Dt_Get is bound to the grid. A null or empty table adds
        /// nothing. A token that is already cancelled makes the task cancelled, and
        /// ImportExcelFileAsync catches that.
        /// </summary>
        private System.Threading.Tasks.Task LoadExcelBatchAsync(DataTable work, System.Threading.CancellationToken ct)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                if (work == null || work.Rows.Count == 0) return;
                // Invoke blocks the pool thread until LoadExcelBatch returns, so the awaited task
                // finishes only once the rows are actually in the grid.
                if (InvokeRequired) Invoke(new System.Action(() => LoadExcelBatch(work)));
                else LoadExcelBatch(work);
            }, ct);
        }

        /// <summary>
        /// Appends every row of work to Dt_Get. Only columns whose names exist in both tables are
        /// copied. Extra source columns are dropped, and columns missing from the source keep
        /// Dt_Get's default values.
        /// </summary>
        private void LoadExcelBatch(DataTable work)
        {
            var view = Gc.MainView as GridView;
            // The grid refresh and the table's change notifications are suspended for the bulk
            // add. The finally block restores both even if a copy throws, then refreshes the grid
            // once.
            view?.BeginDataUpdate();
            xItem.Dt_Get.BeginLoadData();
            try
            {
                foreach (DataRow sourceRow in work.Rows)
                {
                    DataRow row = xItem.Dt_Get.NewRow();
                    foreach (DataColumn column in work.Columns)
                    {
                        if (xItem.Dt_Get.Columns.Contains(column.ColumnName))
                            row[column.ColumnName] = sourceRow[column.ColumnName];
                    }
                    xItem.Dt_Get.Rows.Add(row);
                }
            }
            finally
            {
                xItem.Dt_Get.EndLoadData();
                view?.EndDataUpdate();
                Gc.RefreshDataSource();
            }
        }
        /// <summary>
        /// Opens the workbook and returns only its first worksheet. UseHeaderRow turns row 1 into
        /// the column names that GetExcelString matches by name. On any failure it logs the error,
        /// shows a message box and returns null, which ImportExcelFileAsync treats the same as an
        /// empty sheet.
        /// </summary>
        private DataTable LoadExcel(string filePath)
        {
            try
            {
                using FileStream stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream);
                var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = true }
                });
                // If the dataset held no table, this indexer would throw and the catch below would
                // return null.
                return dataSet.Tables[0];
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, "FrmItemsQuickAdd.LoadExcel", nameof(FrmItemsQuickAdd), null, UiStrings.LoadExcelErrorDetail(), null, null, filePath, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show("تعذر قراءة ملف Excel.");
                return null;
            }
        }

        /// <summary>
        /// Reads a cell by header name first, then falls back to a zero-based column position, and
        /// returns trimmed text or an empty string. For example, a sheet whose headers match
        /// nothing takes the barcode from column 0 and the item code from column 2. An index past
        /// the last column gives "", and a blank cell (DBNull) also gives "".
        /// </summary>
        private static string GetExcelString(DataRow row, string columnName, int index)
        {
            if (row.Table.Columns.Contains(columnName))
                return row[columnName]?.ToString()?.Trim() ?? string.Empty;

            if (index >= 0 && index < row.Table.Columns.Count)
                return row[index]?.ToString()?.Trim() ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// Parses with the current culture and NumberStyles.Number. Text like "abc" or "" gives 0,
        /// so a malformed price or quantity cell imports as zero instead of failing the import.
        /// </summary>
        private static decimal ParseDecimal(string value)
        {
            if (decimal.TryParse(value, out decimal r))
                return r;

            return 0m;
        }

        /// <summary>
        /// Turns null or DBNull into def. Anything else is converted through ToDecimalOrDefault,
        /// clamped to the int range and truncated toward zero: 7.9 gives 7, -7.9 gives -7, and 3e10
        /// gives int.MaxValue. An empty lookup (null EditValue) therefore gives id 0.
        /// </summary>
        private static int ToInt(object value, int def = 0)
        {
            if (value == null || value == DBNull.Value)
                return def;

            var d = RalveDor.Classes.DaqiqDecimalPrecision.ToDecimalOrDefault(value, def);
            if (d > int.MaxValue) return int.MaxValue;
            if (d < int.MinValue) return int.MinValue;
            return (int)decimal.Truncate(d);
        }

        /// <summary>
        /// Same null and DBNull handling as ToInt, but keeps the decimal with no clamping or
        /// truncation.
        /// </summary>
        private static decimal ToDec(object value, decimal def = 0m)
        {
            if (value == null || value == DBNull.Value)
                return def;

            return RalveDor.Classes.DaqiqDecimalPrecision.ToDecimalOrDefault(value, def);
        }

        /// <summary>
        /// Binds a grid lookup to dt and hides the value column whenever it differs from the
        /// display column. It also hides headers, the row indicator and the footer, and clears the
        /// selection. Only LkpUnit gets free typing with AutoFilter, which lets the user enter a
        /// name missing from the list and so raise ProcessNewValue.
        /// </summary>
        private void setup_lkp(GridLookUpEdit glk, DataTable dt, string displaymember, string valuemember)
        
            {
            glk.Properties.DataSource = dt;
            glk.Properties.DisplayMember = displaymember;
            glk.Properties.ValueMember = valuemember;
            glk.Properties.PopulateViewColumns();
            var v = glk.Properties.View;
            if (v != null)
                {
                if (displaymember != valuemember && v.Columns[valuemember] != null)
                    v.Columns[valuemember].Visible = false;
                v.OptionsView.ShowColumnHeaders = false;
                    v.OptionsView.ShowIndicator = false;
                    v.OptionsView.ShowFooter = false;
                }
            // Nothing is preselected, so the user has to choose a value before Gv_InitNewRow
            // accepts new rows.
            glk.EditValue = null;
            if (glk == LkpUnit)
                {
                glk.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                glk.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
                glk.Properties.ImmediatePopup = true;
                glk.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoFilter;
                }
            }

        /// <summary>
        /// F3 runs the save handler directly and returns true so the key goes no further. The null
        /// sender is fine because BtnSave_Click never reads it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F3)
            {
                BtnSave_Click(null, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Permission is checked here on the UI thread and again in BgwSave_DoWork.
            if (!PR.CanAdd)
            {
                MessageBox.Show("صلاحيات الحساب الحالي لا تسمح بالإضافة.", "صلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every value the worker needs is copied from the controls now, on the UI thread.
            // Changes the user makes to the lookups while the save runs do not affect it.
            _autoBarcodeEnabled = CkAutoCode.Checked;
            _snapCategoryId = ToInt(LkpCatItem.EditValue);
            _snapCategoryName = LkpCatItem.Text ?? string.Empty;
            _snapUnitId = ToInt(LkpUnit.EditValue);
            _snapUnitName = LkpUnit.Text ?? string.Empty;
            _snapStoreId = ToInt(LkpStore.EditValue);
            _snapStoreName = LkpStore.Text ?? string.Empty;
            _snapItemType = ToInt(LkpType.EditValue);

            // Rows marked Deleted are not counted. With zero rows left the save stops here, and no
            // flyout or worker is started.
            _saveTotalCount = xItem.Dt_Get.AsEnumerable().Count(r => r.RowState != DataRowState.Deleted);
            if (_saveTotalCount == 0)
            {
                MessageBox.Show("لا توجد بنود للحفظ.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _savedCount = 0;
            _skippedCount = 0;
            _errors.Clear();
            // Buttons and grid stay disabled until the finally block in BgwSave_RunWorkerCompleted
            // turns them back on.
            SetSaveUiEnabled(false);
            ShowSaveProgressFlyout(_saveTotalCount, "بدء الحفظ...");
            UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;

            // The IsBusy guard stops a second F3 or click from starting the worker while a save is
            // still running.
            if (!BgwSave.IsBusy) BgwSave.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. It rechecks permission and the database connection, then sets
        /// e.Result to either a status string or whatever the service's Execute returns. Exceptions
        /// inside the try are logged and mapped to status strings rather than surfacing as e.Error.
        /// </summary>
        private void BgwSave_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!PR.CanAdd)
            {
                e.Result = "عدم_الصلاحية";
                return;
            }

            try
            {
                if (!xItem.xClsDb.CheckConn())
                {
                    e.Result = "انتهت_صلاحية";
                    return;
                }
                // The service receives the snapshot defaults, plus the current edit permission so
                // it knows whether it may change existing items.
                var options = new BulkQuickItemSaveService.SaveContext
                {
                    AutoBarcodeEnabled = _autoBarcodeEnabled,
                    DefaultCategoryId = _snapCategoryId,
                    DefaultCategoryName = _snapCategoryName,
                    DefaultUnitId = _snapUnitId,
                    DefaultUnitName = _snapUnitName,
                    DefaultStoreId = _snapStoreId,
                    DefaultStoreName = _snapStoreName,
                    DefaultItemType = _snapItemType,
                    CanEditExistingItems = PR.CanEdit
                };
                var svc = new BulkQuickItemSaveService();
                // OnSaveProgress is passed in as the progress callback, so the service can report
                // from this worker thread.
                e.Result = svc.Execute(xItem, xItem.Dt_Get, options, OnSaveProgress);
            }
            catch (MySql.Data.MySqlClient.MySqlException ex1)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex1, RalveDor.Models.DaqiqErrorCategory.Inventory, "FrmItemsQuickAdd.BgwSave", nameof(FrmItemsQuickAdd), null, UiStrings.SaveDbErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                e.Result = "خطأ_قاعدة";
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, "FrmItemsQuickAdd.BgwSave", nameof(FrmItemsQuickAdd), null, UiStrings.SaveErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                e.Result = "خطأ";
            }
        }
        /// <summary>
        /// Forwards each service report through ReportProgress, so BgwSave_ProgressChanged handles
        /// it on the thread that started the worker. The whole info object travels as UserState. A
        /// null report is ignored.
        /// </summary>
        private void OnSaveProgress(BulkQuickItemSaveService.SaveProgressInfo info)
        {
            if (info == null) return;
            if (BgwSave.WorkerReportsProgress)
            {
                BgwSave.ReportProgress(info.Percent, info);
            }
        }

        private void BgwSave_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // A typed report carries its own counts and message. Any other report is drawn from
            // the last known counts under a generic title.
            if (e.UserState is BulkQuickItemSaveService.SaveProgressInfo progress)
            {
                _savedCount = progress.Saved;
                _skippedCount = progress.Skipped;
                UpdateSaveProgressUi(progress.Percent, progress.Current, progress.Total, progress.Saved, progress.Skipped, progress.Message);
            }
            else
            {
                UpdateSaveProgressUi(e.ProgressPercentage, 0, _saveTotalCount, _savedCount, _skippedCount, "جاري الحفظ...");
            }
        }

        private void BgwSave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (_saveOverlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_saveOverlay);
                    _saveOverlay = null;
                }
                // Success needs a SaveResult whose Status is "ok". A status string, or any other
                // result, goes to the error branch.
                if (e.Result is SaveResult result && result.Status == "ok")
                {
                    _savedCount = result.Saved;
                    _skippedCount = result.Skipped;

                    Gc.BeginUpdate();
                    try
                    {
                        foreach (var u in result.Updates)
                        {
                            // Indices outside the current row range are ignored instead of
                            // throwing.
                            if (u.RowIndex >= 0 && u.RowIndex < xItem.Dt_Get.Rows.Count)
                            {
                                var row = xItem.Dt_Get.Rows[u.RowIndex];
                                row[UiStrings.ItemIdField()] = u.ItemID;
                                row[UiStrings.UnitIdField()] = u.ItemUnitID;
                                if (!string.IsNullOrEmpty(u.NewBarcode))
                                {
                                    row[UiStrings.BarcodeField()] = u.NewBarcode;
                                }
                                // The IsFromExisting column is added to the shared table on first
                                // use, so later saves find it already there.
                                if (!xItem.Dt_Get.Columns.Contains("IsFromExisting"))
                                    xItem.Dt_Get.Columns.Add("IsFromExisting", typeof(bool));
                                row["IsFromExisting"] = u.UsedExistingItem;
                            }
                        }

                        // When at least one row was saved, the saved rows are removed, last index
                        // first so the earlier indices still hold, and AcceptChanges leaves no
                        // pending changes. Skipped rows stay for correction.
                        if (result.Saved > 0)
                        {
                            // Every row listed in Updates is deleted, so the service's Updates
                            // list decides which rows leave the grid. Example: updates for rows 1,
                            // 4 and 2 are deleted in the order 4, 2, 1.
                            foreach (var u in result.Updates.Where(x => x.RowIndex >= 0 && x.RowIndex < xItem.Dt_Get.Rows.Count).OrderByDescending(x => x.RowIndex))
                                xItem.Dt_Get.Rows[u.RowIndex].Delete();
                            xItem.Dt_Get.AcceptChanges();
                        }
                    }
                    finally
                    {
                        Gc.EndUpdate();
                    }

                    // The flyout is switched to its completed state before the alert is shown.
                    ShowSaveCompleteFlyout(result);

                    string m = string.Format(UiStrings.SaveSummaryFormat(), result.Saved, result.Skipped);
                    if (result.Errors.Any())
                        m += "\n" + string.Join("\n", result.Errors.Take(10));
                    xClsMain.ShowAlert(m);
                }
                else
                {
                    // A null result becomes an empty string, which falls through to the generic
                    // error message.
                    string st = (e.Result ?? string.Empty).ToString();
                    ShowSaveErrorFlyout(st);
                    if (st == "عدم_الصلاحية")
                        xClsMain.ShowValidationAlert(UiStrings.PermissionDeniedForOperation());
                    else if (st.StartsWith("خطأ"))
                        xClsMain.ShowErrorAlert("خطأ: " + st.Substring(3));
                    else if (st.StartsWith("خطأ_قاعدة"))
                        xClsMain.ShowErrorAlert("خطأ في قاعدة البيانات: " + st.Substring(4));
                    else if (st == "انتهت_صلاحية")
                        xClsMain.ShowErrorAlert("انتهت صلاحية قاعدة البيانات");
                    else
                        xClsMain.ShowErrorAlert("حدث خطأ عند الحفظ.");
                }
            }
            finally
            {
                // Runs whether the save succeeded or failed, so the UI is never left locked and
                // the wait cursor is always cleared.
                SetSaveUiEnabled(true);
                UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Save and import share this lock. Disabling Gc also blocks editing and row deletion while
        /// a save or import runs.
        /// </summary>
        private void SetSaveUiEnabled(bool enabled)
        {
            BtnSave.Enabled = enabled;
            BtnImportExcel.Enabled = enabled;
            Gc.Enabled = enabled;
        }

        private void EnsureSaveProgressUi()
        {
            // Builds the flyout only once. Later calls return immediately, so the update methods
            // can call this freely.
            if (_saveProgressFlyout != null) return;

            _saveProgressFlyout = new DevExpress.XtraEditors.PanelControl
            {
                TabStop = false,
                Visible = false,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
                Padding = new Padding(14, 10, 14, 10),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            _saveProgressFlyout.Appearance.BackColor = System.Drawing.Color.White;
            _saveProgressFlyout.Appearance.Options.UseBackColor = true;

            _lblSaveProgressTitle = new DevExpress.XtraEditors.LabelControl
            {
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Text = "جاري الحفظ..."
            };
            _lblSaveProgressTitle.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            _lblSaveProgressTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(45, 62, 80);
            _lblSaveProgressTitle.Appearance.Options.UseFont = true;
            _lblSaveProgressTitle.Appearance.Options.UseForeColor = true;
            _lblSaveProgressTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _lblSaveProgressPercent = new DevExpress.XtraEditors.LabelControl
            {
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Text = "0%"
            };
            _lblSaveProgressPercent.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 11f, System.Drawing.FontStyle.Bold);
            _lblSaveProgressPercent.Appearance.ForeColor = System.Drawing.Color.FromArgb(41, 128, 185);
            _lblSaveProgressPercent.Appearance.Options.UseFont = true;
            _lblSaveProgressPercent.Appearance.Options.UseForeColor = true;
            _lblSaveProgressPercent.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            _lblSaveProgressStats = new DevExpress.XtraEditors.LabelControl
            {
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Text = "حفظ: 0 | متبقي: 0 | إجمالي: 0"
            };
            _lblSaveProgressStats.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.5f, System.Drawing.FontStyle.Regular);
            _lblSaveProgressStats.Appearance.ForeColor = System.Drawing.Color.FromArgb(110, 110, 110);
            _lblSaveProgressStats.Appearance.Options.UseFont = true;
            _lblSaveProgressStats.Appearance.Options.UseForeColor = true;
            _lblSaveProgressStats.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _prgSaveProgress = new DevExpress.XtraEditors.ProgressBarControl
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            _prgSaveProgress.Properties.Minimum = 0;
            _prgSaveProgress.Properties.Maximum = 100;
            _prgSaveProgress.Properties.ShowTitle = false;
            _prgSaveProgress.EditValue = 0;

            _saveProgressFlyout.Controls.Add(_lblSaveProgressTitle);
            _saveProgressFlyout.Controls.Add(_lblSaveProgressPercent);
            _saveProgressFlyout.Controls.Add(_lblSaveProgressStats);
            _saveProgressFlyout.Controls.Add(_prgSaveProgress);
            Controls.Add(_saveProgressFlyout);
            _saveProgressFlyout.BringToFront();

            // 1600 ms is the delay between a save completing or failing and the flyout hiding.
            // ShowSaveProgressFlyout stops the timer so a fresh save is not hidden early.
            _saveProgressHideTimer = new Timer { Interval = 1600 };
            _saveProgressHideTimer.Tick += SaveProgressHideTimer_Tick;

            PositionSaveProgressFlyout();
            LayoutSaveProgressChildren();
        }

        /// <summary>
        /// Centres an 84-pixel-high flyout with 12-pixel margins at the bottom of the client area.
        /// With the 911x552 client: width 887, x 12, y 456. With a 300-pixel-wide client the width
        /// stays at the 380 minimum and x clamps to 0.
        /// </summary>
        private void PositionSaveProgressFlyout()
        {
            if (_saveProgressFlyout == null) return;
            int w = Math.Max(380, ClientSize.Width - 24);
            int x = Math.Max(0, (ClientSize.Width - w) / 2);
            int y = Math.Max(0, ClientSize.Height - 84 - 12);
            _saveProgressFlyout.SetBounds(x, y, w, 84);
            LayoutSaveProgressChildren();
            _saveProgressFlyout.BringToFront();
        }

        /// <summary>
        /// Positions children inside the flyout. For an 887-wide flyout: inner width 859, title
        /// width 769, percent label at x 803, progress bar at y 56 (84 minus 28) and 14 pixels
        /// high.
        /// </summary>
        private void LayoutSaveProgressChildren()
        {
            if (_saveProgressFlyout == null) return;
            int clientWidth = Math.Max(240, _saveProgressFlyout.Width - 28);
            _lblSaveProgressTitle.SetBounds(14, 6, Math.Max(120, clientWidth - 90), 24);
            _lblSaveProgressPercent.SetBounds(_saveProgressFlyout.Width - 84, 4, 60, 28);
            _lblSaveProgressStats.SetBounds(14, 28, clientWidth, 20);
            _prgSaveProgress.SetBounds(14, _saveProgressFlyout.Height - 28, clientWidth, 14);
        }

        /// <summary>
        /// Stops any pending hide from an earlier save, stores the total, and draws 0% with the
        /// given title.
        /// </summary>
        private void ShowSaveProgressFlyout(int totalCount, string title)
        {
            EnsureSaveProgressUi();
            _saveProgressHideTimer?.Stop();
            _saveTotalCount = Math.Max(0, totalCount);
            UpdateSaveProgressUi(0, 0, _saveTotalCount, 0, 0, title);
            _saveProgressFlyout.Visible = true;
            _saveProgressFlyout.BringToFront();
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns. Once the form is disposed it does nothing.
        /// </summary>
        private void UpdateSaveProgressUi(int percent, int current, int total, int saved, int skipped, string title)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action<int, int, int, int, int, string>(UpdateSaveProgressUi),
                    percent, current, total, saved, skipped, title);
                return;
            }
            EnsureSaveProgressUi();
            // A total of zero or less falls back to the stored total, and a positive one replaces
            // it.
            total = total > 0 ? total : _saveTotalCount;
            _saveTotalCount = total;

            // Percent is clamped to 0 to 100, and remaining is total minus current, floored at 0.
            // Example: total 200, current 50 gives remaining 150.
            percent = Math.Max(0, Math.Min(100, percent));
            current = Math.Max(0, current);
            int remaining = Math.Max(0, total - current);

            _prgSaveProgress.EditValue = percent;
            _lblSaveProgressTitle.Text = string.IsNullOrWhiteSpace(title) ? "جاري الحفظ..." : title;
            // Four values go into the stats format in this order: saved, remaining, skipped,
            // total.
            _lblSaveProgressStats.Text = string.Format(UiStrings.SaveProgressStatsFormat(), saved, remaining, skipped, total);
            _lblSaveProgressPercent.Text = $"{percent}%";
            _saveProgressFlyout.Visible = true;
            _saveProgressFlyout.BringToFront();
            // The form caption also shows the percent, for example "caption - 40%", until the hide
            // timer restores it.
            Text = $"{_baseFormCaption} - {percent}%";
        }

        private void ShowSaveCompleteFlyout(SaveResult result)
        {
            // Uses the stored total. If none was stored, it uses saved plus skipped from the
            // result, with a null result counting as 0.
            int total = _saveTotalCount > 0
                ? _saveTotalCount
                : Math.Max(0, (result?.Saved ?? 0) + (result?.Skipped ?? 0));
            int saved = result?.Saved ?? 0;
            int skipped = result?.Skipped ?? 0;
            // Any skipped row switches the title from complete to partially saved.
            string messageTitle = skipped > 0 ? "تم الحفظ جزئياً" : "اكتمل الحفظ";
            UpdateSaveProgressUi(100, total, total, saved, skipped, messageTitle);
            _saveProgressHideTimer?.Stop();
            _saveProgressHideTimer?.Start();
        }

        /// <summary>
        /// Maps the status strings set in the workers to a short flyout message. An empty status
        /// keeps the default message. The bar drops to 0% while the last known counts stay shown.
        /// </summary>
        private void ShowSaveErrorFlyout(string state)
        {
            string message = "فشل الحفظ";
            if (state == "عدم_الصلاحية") message = "صلاحياتك لا تسمح بالحفظ.";
            else if (state == "انتهت_صلاحية") message = "انتهت صلاحية قاعدة البيانات";
            else if (!string.IsNullOrWhiteSpace(state)) message = "فشل الحفظ.";
            UpdateSaveProgressUi(0, 0, _saveTotalCount, _savedCount, _skippedCount, message);
            _saveProgressHideTimer?.Stop();
            _saveProgressHideTimer?.Start();
        }

        /// <summary>
        /// Hides the flyout and restores the original caption. Stopping the timer first makes each
        /// start produce a single tick.
        /// </summary>
        private void SaveProgressHideTimer_Tick(object sender, EventArgs e)
        {
            _saveProgressHideTimer.Stop();
            if (_saveProgressFlyout == null) return;
            _saveProgressFlyout.Visible = false;
            Text = _baseFormCaption;
        }

        private void FrmItemsQuickAdd_Resize(object sender, EventArgs e)
        {
            PositionSaveProgressFlyout();
        }

        private void SetImportUiEnabled(bool enabled)
        {
            SetSaveUiEnabled(enabled);
        }

        /// <summary>
        /// Only updates the caption with the import percent. Reports are dropped once the form is
        /// disposing or has no handle, and calls from other threads are re-posted with BeginInvoke.
        /// </summary>
        private void UpdateImportProgress(int percent)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action<int>(UpdateImportProgress), percent);
                return;
            }
            Text = string.Format(UiStrings.ImportProgressCaptionFormat(), percent);
        }

        /// <summary>
        /// This async void handler catches everything, because an exception escaping it could not
        /// be observed by any caller.
        /// </summary>
        private async void BtnImportExcel_Click(object sender, EventArgs e)
        {
            try
            {
                if (!PR.CanAdd)
                {
                    MessageBox.Show(MessageTexts.ImportDeniedMessage(), "صلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The user may still import with empty defaults. Those rows then carry id 0 and
                // the lookups' empty text for category, unit and store.
                if (LkpCatItem.EditValue == null || LkpUnit.EditValue == null || LkpStore.EditValue == null)
                {
                    if (MessageBox.Show(MessageTexts.ConfirmImportWithoutDefaults(), "تنبيه", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        return;
                }
                using (var dialog = new OpenFileDialog
                {
                    Filter = MessageTexts.ExcelFileFilter(),
                    Title = MessageTexts.ImportDialogTitle(),
                    InitialDirectory = Application.StartupPath
                })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    await ImportExcelFileAsync(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                RalveDor.Classes.DaqiqUiGuard.Report(ex, MessageTexts.ImportErrorContext(), MessageTexts.ImportErrorMessage(), null, RalveDor.Models.DaqiqErrorCategory.Ui, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Loads the file and builds the rows on pool threads, then appends them to the grid on the
        /// UI thread. Cancellation shows an information message, other failures are logged and
        /// reported, and the overlay and UI lock are always released.
        /// </summary>
        private async System.Threading.Tasks.Task ImportExcelFileAsync(string filePath)
        {
            try
            {
                try
                {
                    // Cancelling the previous source ends any import still running before this one
                    // replaces its token.
                    _importCts?.Cancel();
                    _importCts = new System.Threading.CancellationTokenSource();
                    System.Threading.CancellationToken ct = _importCts.Token;
                    SetImportUiEnabled(false);
                    _importOverlay = SplashScreenManager.ShowOverlayForm(Gc);
                    UseWaitCursor = true;

                    DataTable excel = await System.Threading.Tasks.Task.Run(() =>
                    {
                        ct.ThrowIfCancellationRequested();
                        return LoadExcel(filePath);
                    }, ct);
                    if (excel == null || excel.Rows.Count == 0)
                    {
                        MessageBox.Show(MessageTexts.ExcelEmptyMessage(), "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Lookup values are read here on the UI thread, because BuildImportTable runs
                    // on a pool thread and must not touch controls.
                    int categoryId = ToInt(LkpCatItem.EditValue);
                    string categoryName = LkpCatItem.Text ?? string.Empty;
                    int unitId = ToInt(LkpUnit.EditValue);
                    string unitName = LkpUnit.Text ?? string.Empty;
                    int storeId = ToInt(LkpStore.EditValue);
                    string storeName = LkpStore.Text ?? string.Empty;
                    // Progress<int> captures the UI synchronization context when it is created, so
                    // its reports are delivered back on the UI thread.
                    var progress = new Progress<int>(UpdateImportProgress);

                    DataTable work = await System.Threading.Tasks.Task.Run(
                        () => BuildImportTable(excel, categoryId, categoryName, unitId, unitName, storeId, storeName, ct, progress), ct);
                    // Imported rows are appended after any rows already in the grid. They do not
                    // replace them.
                    await LoadExcelBatchAsync(work, ct);
                    MessageBox.Show(string.Format(MessageTexts.ImportDoneFormat(), work.Rows.Count), MessageTexts.ImportDoneTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (OperationCanceledException)
                {
                    MessageBox.Show(MessageTexts.ImportCancelledMessage(), UiStrings.InfoTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, MessageTexts.ImportErrorSource(), nameof(FrmItemsQuickAdd), null, MessageTexts.ImportErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                    MessageBox.Show(MessageTexts.ImportFailedMessage(), UiStrings.ErrorDialogTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Closing the overlay has its own try, so a failure there still clears the handle
                // and always lets the UI unlock below.
                try
                {
                    if (_importOverlay != null)
                    {
                        SplashScreenManager.CloseOverlayForm(_importOverlay);
                        _importOverlay = null;
                    }
                }
                catch (Exception)
                {
                    _importOverlay = null;
                }
                SetImportUiEnabled(true);
                UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Clone copies Dt_Get's schema and column defaults, so imported rows get the same defaults
        /// as typed ones, including a flag value of true. Each sheet row maps by header name or by
        /// the fixed positions 0 to 11. The id and name columns come from the lookup values passed
        /// in, not from the sheet.
        /// </summary>
        private DataTable BuildImportTable(DataTable excel, int categoryId, string categoryName, int unitId, string unitName, int storeId, string storeName, System.Threading.CancellationToken ct, IProgress<int> progress = null)
        {
            DataTable table = xItem.Dt_Get.Clone();
            table.BeginLoadData();
            try
            {
                int total = excel.Rows.Count;
                int done = 0;
                foreach (DataRow source in excel.Rows)
                {
                    ct.ThrowIfCancellationRequested();
                    DataRow row = table.NewRow();
                    row[UiStrings.BarcodeField()] = GetExcelString(source, UiStrings.BarcodeField(), 0);
                    row[UiStrings.ItemNameAltField()] = GetExcelString(source, UiStrings.ItemNameAltField(), 1);
                    row[UiStrings.ItemCodeField()] = GetExcelString(source, UiStrings.ItemCodeField(), 2);
                    // The quantity is read from the QuantityAltField header or from column 3, and
                    // stored in QuantityField.
                    row[UiStrings.QuantityField()] = ParseDecimal(GetExcelString(source, UiStrings.QuantityAltField(), 3));
                    row[UiStrings.PurchasePriceField()] = ParseDecimal(GetExcelString(source, UiStrings.PurchasePriceField(), 4));
                    row[UiStrings.SalePrice1Field()] = ParseDecimal(GetExcelString(source, UiStrings.SalePrice1Field(), 5));
                    row[UiStrings.SalePrice2Field()] = ParseDecimal(GetExcelString(source, UiStrings.SalePrice2Field(), 6));
                    row[UiStrings.SalePrice3Field()] = ParseDecimal(GetExcelString(source, UiStrings.SalePrice3Field(), 7));
                    row[UiStrings.SalePrice4Field()] = ParseDecimal(GetExcelString(source, UiStrings.SalePrice4Field(), 8));
                    row[UiStrings.ExtraText1Field()] = GetExcelString(source, UiStrings.ExtraText1Field(), 9);
                    row[UiStrings.ExtraText2Field()] = GetExcelString(source, UiStrings.ExtraText2Field(), 10);
                    row[UiStrings.ExtraText3Field()] = GetExcelString(source, UiStrings.ExtraText3Field(), 11);
                    row["CategoryID"] = categoryId;
                    row[UiStrings.CategoryNameField()] = categoryName;
                    row["UnitID"] = unitId;
                    // The unit name goes into ItemNameField, the column the grid captions as the
                    // unit and that LkpUnit uses as its display member.
                    row[UiStrings.ItemNameField()] = unitName;
                    row["StoreID"] = storeId;
                    row["StoreName"] = storeName;
                    table.Rows.Add(row);
                    done++;
                    // Reports on the first row, the last row and every 250th row. For 1000 rows
                    // that gives 0, 25, 50, 75 and 100. With zero rows the loop never runs, so
                    // there is no division by zero.
                    if (progress != null && (done == 1 || done == total || done % 250 == 0))
                        progress.Report((int)(done * 100d / total));
                }
            }
            finally
            {
                table.EndLoadData();
            }
            return table;
        }

        /// <summary>
        /// Returns the stored last barcode plus one, left-padded to six digits: 41 gives "000042",
        /// and 1234567 gives "1234568" with no truncation. A null or DBNull value, or any
        /// exception, including a value Convert.ToInt64 cannot convert, gives the default seed.
        /// </summary>
        private string GetNextBarcodeSeedFromDb()
        {
            try
            {
                string sql = UiStrings.LastBarcodeQuery();
                object value = xItem.xClsDb.ExecuteScalar(sql, null);
                if (value == null || value == DBNull.Value)
                    return UiStrings.DefaultBarcodeSeed();
                long next = Convert.ToInt64(value) + 1L;
                return next.ToString().PadLeft(6, '0');
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, UiStrings.BarcodeSeedErrorSource(), nameof(FrmItemsQuickAdd), null, UiStrings.BarcodeSeedErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                // An alert is shown only on the UI thread once the handle exists. Called from
                // BgwLoad, it sets the deferred flag instead.
                if (!InvokeRequired && IsHandleCreated)
                    xClsMain.ShowErrorAlert("تعذر قراءة آخر باركود من قاعدة البيانات. البداية الافتراضية 000000.");
                else
                    _barcodeSeedFellBack = true;
                return UiStrings.DefaultBarcodeSeed();
            }
        }

        /// <summary>
        /// Adds one while keeping the original length: "000099" gives "000100", and "999999" gives
        /// "1000000", which grows by a digit. Non-digit barcodes such as "AB12" are returned
        /// unchanged, and a blank one gives the default seed. An all-digit string too long for long
        /// becomes 1, padded to the original length.
        /// </summary>
        private string IncrementBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return UiStrings.DefaultBarcodeSeed();
            if (!barcode.All(char.IsDigit))
                return barcode;
            int length = barcode.Length;
            if (!long.TryParse(barcode, out long number))
                number = 0L;
            number++;
            return number.ToString().PadLeft(length, '0');
        }

        /// <summary>
        /// Caches the permission record once the form is visible and applies it. If view permission
        /// is missing, the form closes here.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _pr = RalveDor.Permission.PermissionService.For(ThisForm);
            apply_gv_permissions();
        }

        /// <summary>
        /// Stops and disposes the hide timer, so no Tick can reach the flyout after the form has
        /// closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                _saveProgressHideTimer?.Stop();
                _saveProgressHideTimer?.Dispose();
                _saveProgressHideTimer = null;
            }
            catch (ObjectDisposedException)
            {
                // already disposed
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Runs on the worker thread. It checks the connection, takes categories, stores and units
        /// from the shared lookup cache without forcing a reload, and reads the barcode seed. It
        /// sets e.Result to "ok" or a status string, and any exception is logged.
        /// </summary>
        private void BgwLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xItem.xClsDb.CheckConn())
                {
                    e.Result = "انتهت_صلاحية";
                    return;
                }

                xItem.Dt_Categories = RalveDor.Classes.DaqiqLookupCacheService.GetItemCategories(forceReload: false);
                xStores.Dt_Get_Lkp = RalveDor.Classes.DaqiqLookupCacheService.GetStores(forceReload: false);
                xUnits.Dt_Get_Lkp = RalveDor.Classes.DaqiqLookupCacheService.GetUnits(forceReload: false);

                // Because this runs off the UI thread, a failed seed query sets
                // _barcodeSeedFellBack instead of showing an alert.
                _nextBarcodeSeed = GetNextBarcodeSeedFromDb();
                e.Result = "ok";
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, "FrmItemsQuickAdd.BgwLoad", nameof(FrmItemsQuickAdd), null, UiStrings.LoadLookupsErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                e.Result = "خطأ";
            }
        }

        /// <summary>
        /// On "ok", binds the three lookups, fills the item type list, reapplies permissions and
        /// shows any deferred barcode-seed alert. Every other status shows an error alert.
        /// </summary>
        private void BgwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string st = (e.Result ?? string.Empty).ToString();
            if (st == "ok")
            {
                setup_cat_lkp(LkpCatItem, xItem.Dt_Categories, UiStrings.CategoryNameField(), "CategoryID");
                LkpCatItem.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                setup_lkp(LkpUnit, xUnits.Dt_Get_Lkp, UiStrings.ItemNameField(), "UnitID");
                setup_lkp(LkpStore, xStores.Dt_Get_Lkp, "StoreName", "StoreID");

                // The five item types are fixed here with IDs 0 to 4. EditValue 0 selects the
                // first, which BtnSave_Click sends to the service as the default item type.
                LkpType.Properties.DataSource = new List<ClsStatic.ValueAndID>
                {
                new ClsStatic.ValueAndID(){ ID=0, Name="صنف عام"},
                new ClsStatic.ValueAndID(){ ID=1, Name="فاتورة"},
                new ClsStatic.ValueAndID(){ ID=2, Name="تشغيلة"},
                new ClsStatic.ValueAndID(){ ID=3, Name="خدمة"},
                new ClsStatic.ValueAndID(){ ID=4, Name="مجموعة"},
                };
                LkpType.Properties.DisplayMember = "Name";
                LkpType.Properties.ValueMember = "ID";
                LkpType.EditValue = 0;
                apply_gv_permissions();
                if (_barcodeSeedFellBack)
                {
                    _barcodeSeedFellBack = false;
                    xClsMain.ShowErrorAlert("تعذر قراءة آخر باركود من قاعدة البيانات. البداية الافتراضية 000000.");
                }
            }
            else if (st == "انتهت_صلاحية")
            {
                xClsMain.ShowErrorAlert("انتهت صلاحية قاعدة البيانات");
            }
            else
            {
                xClsMain.ShowErrorAlert("انتهت صلاحية قاعدة البيانات");
            }
        }

        /// <summary>
        /// Same binding as setup_lkp, but LkpCatItem is the editor that gets free typing and
        /// AutoFilter, so unknown category names raise ProcessNewValue.
        /// </summary>
        private void setup_cat_lkp(GridLookUpEdit gl, DataTable dt, string displayMember, string valueMember)
        {
            gl.Properties.DataSource = dt;
            gl.Properties.DisplayMember = displayMember;
            gl.Properties.ValueMember = valueMember;
            gl.Properties.PopulateViewColumns();
            var v = gl.Properties.View;
            if (v != null)
            {
                if (displayMember != valueMember && v.Columns[valueMember] != null)
                    v.Columns[valueMember].Visible = false;
                v.OptionsView.ShowColumnHeaders = false;
                v.OptionsView.ShowIndicator = false;
                v.OptionsView.ShowFooter = false;
            }
            gl.EditValue = null;
            if (gl == LkpCatItem)
            {
                gl.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                gl.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
                gl.Properties.ImmediatePopup = true;
                gl.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoFilter;
            }
        }

        /// <summary>
        /// Does nothing if the typed text is blank or already matches a unit name after trimming
        /// and case-insensitive comparison in the current culture. Otherwise it marks the value
        /// handled and posts QuickAddUnit with BeginInvoke, so the dialog opens only after this
        /// editor event has returned.
        /// </summary>
        private void LkpUnit_ProcessNewValue(object sender, ProcessNewValueEventArgs e)
        {
            if (_unitQuickAddBusy)
            {
                e.Handled = true;
                return;
            }
            string typed = (e.DisplayValue ?? string.Empty).ToString().Trim();
            if (string.IsNullOrWhiteSpace(typed)) return;
            DataTable units = xUnits?.Dt_Get_Lkp;
            if (units == null) return;
            if (units.AsEnumerable().Any(r => r.RowState != DataRowState.Deleted
                && string.Equals((r[UiStrings.ItemNameField()] ?? string.Empty).ToString().Trim(), typed, StringComparison.CurrentCultureIgnoreCase)))
                return;
            e.Handled = true;
            BeginInvoke(new System.Action(() => QuickAddUnit(typed)));
        }

        /// <summary>
        /// Returns the new unit id, or null when the dialog is cancelled, the name is blank, the
        /// unit already exists, the insert fails or an exception occurs. The busy flag is set for
        /// the whole call and cleared in finally.
        /// </summary>
        private int? QuickAddUnit(string typed)
        {
            if (_unitQuickAddBusy) return null;
            _unitQuickAddBusy = true;
            try
            {
                using (var frm = new RalveDor.AppForms.Partner.FrmUnitQuickAdd(typed))
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    if (frm.ShowDialog(this) != DialogResult.OK) return null;
                    _lastQuickAddedUnit = (frm.UnitName ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(_lastQuickAddedUnit)) return null;
                    // InsertUnit returns -1 for a duplicate name, 0 or less for a failure, and the
                    // new id otherwise.
                    int unitId = InsertUnit(_lastQuickAddedUnit);
                    if (unitId == -1)
                    {
                        MessageBox.Show(UiStrings.UnitAlreadyExistsMessage(), "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }
                    if (unitId <= 0)
                    {
                        MessageBox.Show(UiStrings.UnitAddFailedMessage(), UiStrings.ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return null;
                    }
                    LkpUnit.Properties.BeginUpdate();
                    try
                    {
                        // The units are reloaded from the database through Data_Get_Lkp rather
                        // than from the lookup cache, so the new unit appears in the list.
                        xUnits.Data_Get_Lkp();
                        LkpUnit.Properties.DataSource = xUnits.Dt_Get_Lkp;
                        LkpUnit.Properties.PopulateViewColumns();
                        var v = LkpUnit.Properties.View;
                        if (v != null)
                        {
                            if (v.Columns["UnitID"] != null)
                                v.Columns["UnitID"].Visible = false;
                            // After this loop only the unit name column stays visible, whatever
                            // columns the reload brought back.
                            foreach (DevExpress.XtraGrid.Columns.GridColumn col in v.Columns)
                                col.Visible = col.FieldName == UiStrings.ItemNameField();
                            v.RefreshData();
                        }
                    }
                    finally
                    {
                        LkpUnit.Properties.EndUpdate();
                    }
                    LkpUnit.EditValue = unitId;
                    LkpUnit.Refresh();
                    return unitId;
                }
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, UiStrings.UnitQuickAddErrorSource(), nameof(FrmItemsQuickAdd), null, UiStrings.UnitQuickAddErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(UiStrings.UnitQuickAddErrorMessage(), UiStrings.UnitQuickAddErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                _unitQuickAddBusy = false;
            }
        }

        /// <summary>
        /// Returns 0 for a blank name or a failed connection check, and -1 when
        /// IsDuplicateForInsert reports a clash. Otherwise it inserts the unit and reads back its
        /// id by name, returning 0 if no id comes back.
        /// </summary>
        private int InsertUnit(string unitName)
        {
            if (string.IsNullOrWhiteSpace(unitName)) return 0;
            if (!xUnits.xClsDb.CheckConn()) return 0;
            xUnits.UnitName = unitName.Trim();
            if (xUnits.IsDuplicateForInsert()) return -1;
            xUnits.Insert();
            object id = xUnits.xClsDb.ExecuteScalar(UiStrings.UnitIdByNameQuery(), new MySql.Data.MySqlClient.MySqlParameter[]
            {
                new MySql.Data.MySqlClient.MySqlParameter(UiStrings.UnitNameParameter(), unitName.Trim())
            });
            if (id != null && id != DBNull.Value)
                return Convert.ToInt32(id);
            return 0;
        }

        /// <summary>
        /// Uses the cached record once OnShown has run. Before that, for example during SetupGrid
        /// in the constructor, it fetches a fresh record on each access.
        /// </summary>
        private RalveDor.Permission.PermissionRecord PR => _pr ?? RalveDor.Permission.PermissionService.For(ThisForm);

        /// <summary>
        /// True if any of the four markups is non-zero. ApplyPercentPricing does nothing when this
        /// is false.
        /// </summary>
        private bool HasPercentPricingQuick =>
            _percentSale1 != 0m || _percentSale2 != 0m || _percentSale3 != 0m || _percentSale4 != 0m;

        /// <summary>
        /// Sets each sale price whose markup is non-zero to cost × (1 + percent/100), rounded to 0
        /// decimals with banker's rounding. Example: cost 100 at 25% gives 125, and cost 7 at 50%
        /// gives 10.5, which rounds to 10. A null row, a cost of zero or less, or all markups zero
        /// leave the row untouched.
        /// </summary>
        private void ApplyPercentPricing(DataRow row)
        {
            if (row == null) return;
            if (!HasPercentPricingQuick) return;
            decimal cost = ToDec(row[UiStrings.PurchasePriceField()], 0m);
            if (cost <= 0m) return;
            if (_percentSale1 != 0m)
                row[UiStrings.SalePrice1Field()] = Math.Round(cost * (1m + _percentSale1 / 100m), 0);
            if (_percentSale2 != 0m)
                row[UiStrings.SalePrice2Field()] = Math.Round(cost * (1m + _percentSale2 / 100m), 0);
            if (_percentSale3 != 0m)
                row[UiStrings.SalePrice3Field()] = Math.Round(cost * (1m + _percentSale3 / 100m), 0);
            if (_percentSale4 != 0m)
                row[UiStrings.SalePrice4Field()] = Math.Round(cost * (1m + _percentSale4 / 100m), 0);
        }

        /// <summary>
        /// Reprices every row not marked Deleted, including rows whose sale prices were typed by
        /// hand, then refreshes the grid once.
        /// </summary>
        private void ApplyPercentPricingToAll()
        {
            if (xItem.Dt_Get == null) return;
            foreach (DataRow row in xItem.Dt_Get.Rows)
            {
                if (row.RowState != DataRowState.Deleted)
                    ApplyPercentPricing(row);
            }
            Gc.RefreshDataSource();
        }

        /// <summary>
        /// Only edits to the purchase price trigger repricing. Edits to sale prices are kept until
        /// the cost changes again.
        /// </summary>
        private void Gv_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            if (!(sender is GridView view)) return;
            if (e.Column.FieldName == UiStrings.PurchasePriceField())
            {
                DataRow row = view.GetDataRow(e.RowHandle);
                ApplyPercentPricing(row);
                view.RefreshRow(e.RowHandle);
            }
        }

        private void BtnPercentSet_Click(object sender, EventArgs e)
        {
            // The price-change permission is required even though this only recomputes prices
            // already in the grid.
            if (!PR.CanChangePrice)
            {
                MessageBox.Show(UiStrings.PriceChangeDeniedMessage(), "صلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (xItem.Dt_Get == null || xItem.Dt_Get.Rows.Count == 0)
            {
                MessageBox.Show(UiStrings.NoItemsForPricingMessage(), "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The new markups are kept in memory, saved to the application settings, passed to
            // FrmItemsAdd's settings method, and then applied to every row.
            using (var frm = new FrmSetPricePercent())
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    _percentSale1 = frm.PercentSale1;
                    _percentSale2 = frm.PercentSale2;
                    _percentSale3 = frm.PercentSale3;
                    _percentSale4 = frm.PercentSale4;
                    global::App.AppSettings2.Default.PercentSale1 = _percentSale1;
                    global::App.AppSettings2.Default.PercentSale2 = _percentSale2;
                    global::App.AppSettings2.Default.PercentSale3 = _percentSale3;
                    global::App.AppSettings2.Default.PercentSale4 = _percentSale4;
                    global::App.AppSettings2.Default.Save();
                    FrmItemsAdd.SaveSalePricePercentToMelroliaSettings(_percentSale1, _percentSale2, _percentSale3, _percentSale4);
                    ApplyPercentPricingToAll();
                    xClsMain.ShowAlert(UiStrings.PricesUpdatedMessage());
                }
            }
        }

        /// <summary>
        /// Ignores blank text and names that already exist, compared case-insensitively in the
        /// current culture. Unlike the unit handler, it opens the dialog synchronously, inside the
        /// event, and marks the value handled only when a positive id comes back.
        /// </summary>
        private void LkpCatItem_ProcessNewValue(object sender, ProcessNewValueEventArgs e)
        {
            string typed = (e.DisplayValue ?? string.Empty).ToString().Trim();
            if (string.IsNullOrEmpty(typed)) return;
            DataTable categories = xItem?.Dt_Categories;
            if (categories == null) return;
            if (categories.AsEnumerable().Any(r => r.RowState != DataRowState.Deleted
                && string.Equals(r.Field<string>(UiStrings.CategoryNameField()) ?? string.Empty, typed, StringComparison.CurrentCultureIgnoreCase)))
                return;
            int? id = QuickAddCategory(typed);
            if (id.HasValue && id.Value > 0)
                e.Handled = true;
        }

        /// <summary>
        /// Returns the new category id, or null. AddQuickCategoryToDb returning -1 means the name
        /// already exists, and any other value of zero or less is a failure. On success it reloads
        /// the categories, selects the new id and sets the editor text to the accepted name.
        /// </summary>
        private int? QuickAddCategory(string typed)
        {
            try
            {
                using (var frm = new RalveDor.AppForms.Partner.FrmItemCatQuickAdd(typed))
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        _lastQuickAddedCategory = frm.CategoryName;
                        int categoryId = xCategory.AddQuickCategoryToDb(_lastQuickAddedCategory);
                        if (categoryId > 0)
                        {
                            LkpCatItem.Properties.BeginUpdate();
                            try
                            {
                                xItem.Data_Get_LkpCat();
                                LkpCatItem.Properties.DataSource = xItem.Dt_Categories;
                                LkpCatItem.Properties.PopulateViewColumns();
                            }
                            finally
                            {
                                LkpCatItem.Properties.EndUpdate();
                            }
                            LkpCatItem.EditValue = categoryId;
                            LkpCatItem.Refresh();
                            // The popup is opened and closed before the text is set, so the editor
                            // has gone through its popup cycle with the reloaded source.
                            LkpCatItem.ShowPopup();
                            LkpCatItem.ClosePopup();
                            LkpCatItem.Text = _lastQuickAddedCategory;
                            return categoryId;
                        }
                        if (categoryId == -1)
                            MessageBox.Show(UiStrings.CategoryAlreadyExistsMessage(), "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        else
                            MessageBox.Show(UiStrings.CategoryAddFailedMessage(), UiStrings.ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, UiStrings.CategoryQuickAddErrorSource(), nameof(FrmItemsQuickAdd), null, UiStrings.CategoryQuickAddErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(UiStrings.CategoryQuickAddErrorMessage(), UiStrings.CategoryQuickAddErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds Dt_Get's schema from scratch, dropping all rows and columns. Prices and
        /// quantity default to 0, and the flag defaults to true. The grid, the import clone and the
        /// save service all depend on these column names.
        /// </summary>
        private void BuildItemsTable()
        {
            DataTable dt = xItem.Dt_Get;
            dt.Clear();
            dt.Columns.Clear();
            dt.Columns.Add(UiStrings.UnitIdField(), typeof(int));
            dt.Columns.Add(UiStrings.ItemIdField(), typeof(int));
            dt.Columns.Add(UiStrings.ItemNameAltField(), typeof(string));
            dt.Columns.Add(UiStrings.ItemCodeField(), typeof(string));
            dt.Columns.Add("CategoryID", typeof(int));
            dt.Columns.Add(UiStrings.CategoryNameField(), typeof(string));
            dt.Columns.Add("UnitID", typeof(int));
            dt.Columns.Add(UiStrings.ItemNameField(), typeof(string));
            dt.Columns.Add(UiStrings.BarcodeField(), typeof(string));
            dt.Columns.Add(UiStrings.PurchasePriceField(), typeof(decimal));
            dt.Columns.Add(UiStrings.SalePrice1Field(), typeof(decimal));
            dt.Columns.Add(UiStrings.SalePrice2Field(), typeof(decimal));
            dt.Columns.Add(UiStrings.SalePrice3Field(), typeof(decimal));
            dt.Columns.Add(UiStrings.SalePrice4Field(), typeof(decimal));
            dt.Columns.Add(UiStrings.ItemFlagField(), typeof(bool));
            dt.Columns.Add(UiStrings.ExtraText1Field(), typeof(string));
            dt.Columns.Add(UiStrings.ExtraText2Field(), typeof(string));
            dt.Columns.Add(UiStrings.ExtraText3Field(), typeof(string));
            dt.Columns.Add("StoreID", typeof(int));
            dt.Columns.Add("StoreName", typeof(string));
            dt.Columns.Add(UiStrings.QuantityField(), typeof(decimal));
            dt.Columns.Add(UiStrings.AuxIntField(), typeof(int));
            dt.Columns.Add(UiStrings.AuxText1Field(), typeof(string));
            dt.Columns.Add(UiStrings.AuxText2Field(), typeof(string));
            dt.Columns.Add(UiStrings.AuxDateField(), typeof(DateTime));
            dt.Columns[UiStrings.PurchasePriceField()].DefaultValue = 0m;
            dt.Columns[UiStrings.SalePrice1Field()].DefaultValue = 0m;
            dt.Columns[UiStrings.SalePrice2Field()].DefaultValue = 0m;
            dt.Columns[UiStrings.SalePrice3Field()].DefaultValue = 0m;
            dt.Columns[UiStrings.SalePrice4Field()].DefaultValue = 0m;
            dt.Columns[UiStrings.QuantityField()].DefaultValue = 0m;
            // Imported rows keep this default of true, while Gv_InitNewRow sets false on rows
            // typed into the grid.
            dt.Columns[UiStrings.ItemFlagField()].DefaultValue = true;
        }

        /// <summary>
        /// If view permission is missing, it warns and closes the form. Otherwise the add
        /// permission enables the editors, buttons and row adding. Purchase price needs view-cost
        /// to be shown, and edits to it need add, change-price and view-cost together. The sale 1
        /// and 2 columns need add plus change-price.
        /// </summary>
        private void apply_gv_permissions()
        {
            if (!PR.CanView)
            {
                MessageBox.Show(this, UiStrings.ViewDeniedMessage(), "صلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            BtnSave.Enabled = PR.CanAdd;
            BtnImportExcel.Enabled = PR.CanAdd;
            LkpCatItem.Enabled = PR.CanAdd;
            LkpUnit.Enabled = PR.CanAdd;
            LkpStore.Enabled = PR.CanAdd;
            LkpType.Enabled = PR.CanAdd;
            CkAutoCode.Enabled = PR.CanAdd;
            if (Gc.MainView is GridView view)
            {
                view.OptionsBehavior.Editable = PR.CanAdd;
                view.OptionsBehavior.AllowAddRows = PR.CanAdd ? DevExpress.Utils.DefaultBoolean.True : DevExpress.Utils.DefaultBoolean.False;
                var colPurchase = view.Columns[UiStrings.PurchasePriceField()];
                var colSale1 = view.Columns[UiStrings.SalePrice1Field()];
                var colSale2 = view.Columns[UiStrings.SalePrice2Field()];
                var colQty = view.Columns[UiStrings.QuantityField()];
                var colDelete = view.Columns[UiStrings.DeleteColumnField()];
                if (colPurchase != null)
                {
                    colPurchase.Visible = PR.CanViewCost;
                    colPurchase.OptionsColumn.AllowEdit = PR.CanAdd && PR.CanChangePrice && PR.CanViewCost;
                }
                if (colSale1 != null)
                    colSale1.OptionsColumn.AllowEdit = PR.CanAdd && PR.CanChangePrice;
                if (colSale2 != null)
                    colSale2.OptionsColumn.AllowEdit = PR.CanAdd && PR.CanChangePrice;
                if (colQty != null)
                    colQty.OptionsColumn.AllowEdit = PR.CanAdd;
                if (colDelete != null)
                {
                    colDelete.Visible = PR.CanAdd;
                    colDelete.OptionsColumn.AllowEdit = PR.CanAdd;
                }
            }
        }

        /// <summary>
        /// Replaces whatever columns the view had with a fixed set. Visible columns come first,
        /// then hidden ones that hold ids and extra text the save still reads, and the delete
        /// button is last. It also sets count and sum footers and the number formats, then applies
        /// permissions.
        /// </summary>
        private void SetupGrid()
        {
            if (!(Gc.MainView is GridView view)) return;
            view.Columns.Clear();
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.OptionsView.NewItemRowPosition = NewItemRowPosition.Top;
            view.OptionsNavigation.AutoFocusNewRow = true;
            view.OptionsBehavior.AllowAddRows = DevExpress.Utils.DefaultBoolean.True;
            view.OptionsView.ShowAutoFilterRow = false;
            view.OptionsView.ShowGroupPanel = false;
            view.NewItemRowText = UiStrings.NewItemRowText();
            view.Appearance.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            view.Appearance.EvenRow.BackColor = System.Drawing.Color.AntiqueWhite;
            view.Appearance.EvenRow.ForeColor = System.Drawing.Color.Black;
            view.Appearance.OddRow.BackColor = System.Drawing.Color.White;
            view.Appearance.OddRow.ForeColor = System.Drawing.Color.Black;

            AddColumn(view, UiStrings.BarcodeField(), UiStrings.BarcodeCaption(), true, 0);
            AddColumn(view, UiStrings.ItemCodeField(), UiStrings.ItemCodeCaption(), true, 2);
            AddColumn(view, UiStrings.CategoryNameField(), UiStrings.CategoryCaption(), true, 3);
            AddColumn(view, UiStrings.ItemNameField(), UiStrings.UnitCaption(), true, 4);
            AddColumn(view, UiStrings.PurchasePriceField(), UiStrings.PurchasePriceCaption(), true, 5);
            AddColumn(view, UiStrings.SalePrice1Field(), UiStrings.SalePrice1Caption(), true, 6);
            AddColumn(view, UiStrings.SalePrice2Field(), UiStrings.SalePrice2Caption(), true, 7);
            AddColumn(view, UiStrings.SalePrice3Field(), UiStrings.SalePrice3Caption(), true, 8);
            AddColumn(view, UiStrings.SalePrice4Field(), UiStrings.SalePrice4Caption(), true, 9);
            AddColumn(view, UiStrings.QuantityField(), UiStrings.QuantityCaption(), true, 10);
            AddColumn(view, "StoreName", UiStrings.StoreCaption(), true, 11);
            AddColumn(view, UiStrings.ExtraText1Field(), UiStrings.ExtraText1Caption(), false, -1);
            AddColumn(view, UiStrings.ExtraText2Field(), UiStrings.ExtraText2Caption(), false, -1);
            AddColumn(view, UiStrings.ExtraText3Field(), UiStrings.ExtraText3Caption(), false, -1);
            AddColumn(view, UiStrings.ItemNameAltField(), UiStrings.ItemNameAltCaption(), false, -1);
            // Hidden columns are still bound, so the ids written by Gv_InitNewRow and by the save
            // results stay in the row.
            AddColumn(view, UiStrings.UnitIdField(), UiStrings.UnitIdField(), false, -1);
            AddColumn(view, UiStrings.ItemIdField(), UiStrings.ItemIdField(), false, -1);
            AddColumn(view, "CategoryID", "CategoryID", false, -1);
            AddColumn(view, "UnitID", "UnitID", false, -1);
            AddColumn(view, "StoreID", "StoreID", false, -1);
            AddDeleteColumn(view, UiStrings.DeleteColumnField(), UiStrings.DeleteCaption(), 100);

            // The barcode column's footer counts its rows, and the quantity column's footer shows
            // a sum.
            if (view.Columns[UiStrings.BarcodeField()] != null)
            {
                view.Columns[UiStrings.BarcodeField()].Summary.Clear();
                view.Columns[UiStrings.BarcodeField()].Summary.Add(new DevExpress.XtraGrid.GridColumnSummaryItem
                {
                    SummaryType = DevExpress.Data.SummaryItemType.Count,
                    DisplayFormat = UiStrings.CountSummaryFormat(),
                    FieldName = UiStrings.BarcodeField()
                });
            }
            if (view.Columns[UiStrings.QuantityField()] != null)
            {
                view.Columns[UiStrings.QuantityField()].Summary.Clear();
                view.Columns[UiStrings.QuantityField()].Summary.Add(new DevExpress.XtraGrid.GridColumnSummaryItem
                {
                    SummaryType = DevExpress.Data.SummaryItemType.Sum,
                    DisplayFormat = UiStrings.SumSummaryFormat(),
                    FieldName = UiStrings.QuantityField()
                });
            }
            foreach (string field in new[] { UiStrings.PurchasePriceField(), UiStrings.SalePrice1Field(), UiStrings.SalePrice2Field(), UiStrings.SalePrice3Field(), UiStrings.SalePrice4Field() })
            {
                if (view.Columns[field] != null)
                {
                    view.Columns[field].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    view.Columns[field].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
                }
            }
            if (view.Columns[UiStrings.QuantityField()] != null)
            {
                view.Columns[UiStrings.QuantityField()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                view.Columns[UiStrings.QuantityField()].DisplayFormat.FormatString = UiStrings.QuantityDisplayFormat();
            }
            apply_gv_permissions();
        }

        /// <summary>
        /// A visibleIndex below zero leaves the column's default index, which is used for the
        /// hidden columns.
        /// </summary>
        private void AddColumn(GridView view, string fieldName, string caption, bool visible, int visibleIndex)
        {
            var col = new DevExpress.XtraGrid.Columns.GridColumn { FieldName = fieldName, Caption = caption, Visible = visible };
            if (visibleIndex >= 0)
                col.VisibleIndex = visibleIndex;
            view.Columns.Add(col);
        }

        /// <summary>
        /// Adds a button column whose click deletes the focused row. A negative handle, such as the
        /// new-item row or no focus, deletes nothing. The editor is registered in the grid's
        /// RepositoryItems so the grid owns it.
        /// </summary>
        private void AddDeleteColumn(GridView view, string fieldName, string caption, int visibleIndex)
        {
            var col = new DevExpress.XtraGrid.Columns.GridColumn { FieldName = fieldName, Caption = caption, Visible = true, VisibleIndex = visibleIndex, Width = 50 };
            var edit = new DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit { TextEditStyle = TextEditStyles.DisableTextEditor };
            edit.Buttons[0].Kind = ButtonPredefines.Delete;
            edit.Buttons[0].Caption = UiStrings.DeleteCaption();
            edit.ButtonClick += (s, e) =>
            {
                int handle = view.FocusedRowHandle;
                if (handle >= 0)
                    view.DeleteRow(handle);
            };
            col.ColumnEdit = edit;
            view.GridControl.RepositoryItems.Add(edit);
            view.Columns.Add(col);
        }

        /// <summary>
        /// Rejects the row when add permission is missing or any of the category, store or unit
        /// lookups is empty. Otherwise it fills the lookup ids and names and zeroes prices and
        /// quantity. With auto code on, the row takes the current seed and the seed advances:
        /// "000042" goes to the row and "000043" becomes the next seed.
        /// </summary>
        private void Gv_InitNewRow(object sender, InitNewRowEventArgs e)
        {
            var view = sender as GridView;
            DataRow row = view != null ? view.GetDataRow(e.RowHandle) : null;
            if (row == null) return;
            if (!PR.CanAdd)
            {
                view?.DeleteRow(e.RowHandle);
                MessageBox.Show(UiStrings.AddDeniedMessage(), "صلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (LkpCatItem.EditValue == null || LkpStore.EditValue == null || LkpUnit.EditValue == null)
            {
                MessageBox.Show(UiStrings.SelectDefaultsMessage(), "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                view.DeleteRow(e.RowHandle);
                return;
            }
            if (CkAutoCode.Checked)
            {
                // If BgwLoad has not finished or left the seed blank, the database is queried here
                // on the UI thread instead.
                if (string.IsNullOrWhiteSpace(_nextBarcodeSeed))
                    _nextBarcodeSeed = GetNextBarcodeSeedFromDb();
                row[UiStrings.BarcodeField()] = _nextBarcodeSeed;
                _nextBarcodeSeed = IncrementBarcode(_nextBarcodeSeed);
            }
            row["CategoryID"] = ToInt(LkpCatItem.EditValue);
            row[UiStrings.CategoryNameField()] = LkpCatItem.Text;
            row["UnitID"] = ToInt(LkpUnit.EditValue);
            row[UiStrings.ItemNameField()] = LkpUnit.Text;
            row["StoreID"] = ToInt(LkpStore.EditValue);
            row["StoreName"] = LkpStore.Text;
            // Rows typed into the grid get false, unlike imported rows, which keep the column
            // default of true.
            row[UiStrings.ItemFlagField()] = false;
            row[UiStrings.PurchasePriceField()] = 0m;
            row[UiStrings.SalePrice1Field()] = 0m;
            row[UiStrings.SalePrice2Field()] = 0m;
            row[UiStrings.SalePrice3Field()] = 0m;
            row[UiStrings.SalePrice4Field()] = 0m;
            row[UiStrings.QuantityField()] = 0m;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer's component container before the base disposal.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        /// <summary>
        /// The code reaches Gv through Gc.MainView cast to GridView, and Gv is the same view.
        /// </summary>
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.GridLookUpEdit LkpStore;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCatItem;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpType;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View2;
        private DevExpress.XtraEditors.GridLookUpEdit LkpUnit;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        /// <summary>
        /// DoWork and RunWorkerCompleted for both workers are attached inside InitializeComponent.
        /// The constructor adds only the ProgressChanged handler.
        /// </summary>
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private System.ComponentModel.BackgroundWorker BgwSave;
        private DevExpress.XtraEditors.CheckEdit CkAutoCode;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraEditors.SimpleButton BtnSave;
        private DevExpress.XtraEditors.SimpleButton BtnImportExcel;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPercentSet;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;

        /// <summary>
        /// Designer layout: a right-to-left LayoutControl holding the four lookups, the auto-code
        /// check, three buttons and the grid. BtnSave is the AcceptButton, so Enter can also start
        /// a save when the focused control does not consume it.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmItemsQuickAdd));
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.LkpUnit = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View3 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.BtnPercentSet = new DevExpress.XtraEditors.SimpleButton();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpStore = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpCatItem = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpType = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.CkAutoCode = new DevExpress.XtraEditors.CheckEdit();
            this.BtnSave = new DevExpress.XtraEditors.SimpleButton();
            this.BtnImportExcel = new DevExpress.XtraEditors.SimpleButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.BgwLoad = new System.ComponentModel.BackgroundWorker();
            this.BgwSave = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LkpUnit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCatItem.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpType.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CkAutoCode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.LkpUnit);
            this.layoutControl1.Controls.Add(this.BtnPercentSet);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.LkpStore);
            this.layoutControl1.Controls.Add(this.LkpCatItem);
            this.layoutControl1.Controls.Add(this.LkpType);
            this.layoutControl1.Controls.Add(this.CkAutoCode);
            this.layoutControl1.Controls.Add(this.BtnSave);
            this.layoutControl1.Controls.Add(this.BtnImportExcel);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(911, 552);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // LkpUnit
            // 
            this.LkpUnit.Location = new System.Drawing.Point(510, 16);
            this.LkpUnit.Name = "LkpUnit";
            this.LkpUnit.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.LkpUnit.Properties.Appearance.Options.UseFont = true;
            this.LkpUnit.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpUnit.Properties.NullText = string.Empty;
            this.LkpUnit.Properties.PopupSizeable = false;
            this.LkpUnit.Properties.PopupView = this.gridLookUpEdit1View3;
            this.LkpUnit.Size = new System.Drawing.Size(116, 38);
            this.LkpUnit.StyleController = this.layoutControl1;
            this.LkpUnit.TabIndex = 0;
            // 
            // gridLookUpEdit1View3
            // 
            this.gridLookUpEdit1View3.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View3.Name = "gridLookUpEdit1View3";
            this.gridLookUpEdit1View3.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View3.OptionsView.ShowGroupPanel = false;
            // 
            // BtnPercentSet
            // 
            this.BtnPercentSet.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.BtnPercentSet.Appearance.Options.UseFont = true;
            this.BtnPercentSet.ImageOptions.Image = ((System.Drawing.Image)(resources.GetObject("BtnPercentSet.ImageOptions.Image")));
            this.BtnPercentSet.Location = new System.Drawing.Point(16, 16);
            this.BtnPercentSet.Name = "BtnPercentSet";
            this.BtnPercentSet.Size = new System.Drawing.Size(27, 28);
            this.BtnPercentSet.StyleController = this.layoutControl1;
            this.BtnPercentSet.TabIndex = 14;
            this.BtnPercentSet.Click += new System.EventHandler(this.BtnPercentSet_Click);
            // 
            // Gc
            // 
            this.Gc.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Gc.Location = new System.Drawing.Point(16, 96);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(879, 440);
            this.Gc.TabIndex = 2;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // LkpStore
            // 
            this.LkpStore.Location = new System.Drawing.Point(316, 16);
            this.LkpStore.Name = "LkpStore";
            this.LkpStore.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.LkpStore.Properties.Appearance.Options.UseFont = true;
            this.LkpStore.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpStore.Properties.NullText = string.Empty;
            this.LkpStore.Properties.PopupSizeable = false;
            this.LkpStore.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpStore.Size = new System.Drawing.Size(106, 38);
            this.LkpStore.StyleController = this.layoutControl1;
            this.LkpStore.TabIndex = 0;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = "gridLookUpEdit1View";
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCatItem
            // 
            this.LkpCatItem.Location = new System.Drawing.Point(714, 16);
            this.LkpCatItem.Name = "LkpCatItem";
            this.LkpCatItem.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.LkpCatItem.Properties.Appearance.Options.UseFont = true;
            this.LkpCatItem.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCatItem.Properties.NullText = string.Empty;
            this.LkpCatItem.Properties.PopupSizeable = false;
            this.LkpCatItem.Properties.PopupView = this.gridLookUpEdit1View1;
            this.LkpCatItem.Size = new System.Drawing.Size(99, 38);
            this.LkpCatItem.StyleController = this.layoutControl1;
            this.LkpCatItem.TabIndex = 0;
            // 
            // gridLookUpEdit1View1
            // 
            this.gridLookUpEdit1View1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View1.Name = "gridLookUpEdit1View1";
            this.gridLookUpEdit1View1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View1.OptionsView.ShowGroupPanel = false;
            // 
            // LkpType
            // 
            this.LkpType.Location = new System.Drawing.Point(153, 16);
            this.LkpType.Name = "LkpType";
            this.LkpType.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.LkpType.Properties.Appearance.Options.UseFont = true;
            this.LkpType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpType.Properties.NullText = string.Empty;
            this.LkpType.Properties.PopupSizeable = false;
            this.LkpType.Properties.PopupView = this.gridLookUpEdit1View2;
            this.LkpType.Size = new System.Drawing.Size(75, 38);
            this.LkpType.StyleController = this.layoutControl1;
            this.LkpType.TabIndex = 0;
            // 
            // gridLookUpEdit1View2
            // 
            this.gridLookUpEdit1View2.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View2.Name = "gridLookUpEdit1View2";
            this.gridLookUpEdit1View2.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View2.OptionsView.ShowGroupPanel = false;
            // 
            // CkAutoCode
            // 
            this.CkAutoCode.Location = new System.Drawing.Point(49, 16);
            this.CkAutoCode.Name = "CkAutoCode";
            this.CkAutoCode.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.CkAutoCode.Properties.Appearance.Options.UseFont = true;
            this.CkAutoCode.Properties.AutoHeight = false;
            this.CkAutoCode.Properties.Caption = UiStrings.AutoCodeCaption();
            this.CkAutoCode.Size = new System.Drawing.Size(98, 38);
            this.CkAutoCode.StyleController = this.layoutControl1;
            this.CkAutoCode.TabIndex = 3;
            // 
            // BtnSave
            // 
            this.BtnSave.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.BtnSave.Appearance.Options.UseFont = true;
            this.BtnSave.Location = new System.Drawing.Point(458, 60);
            this.BtnSave.Name = "BtnSave";
            this.BtnSave.Size = new System.Drawing.Size(437, 30);
            this.BtnSave.StyleController = this.layoutControl1;
            this.BtnSave.TabIndex = 4;
            this.BtnSave.Text = UiStrings.SaveButtonText();
            this.BtnSave.Click += new System.EventHandler(this.BtnSave_Click);
            // 
            // BtnImportExcel
            // 
            this.BtnImportExcel.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.BtnImportExcel.Appearance.Options.UseFont = true;
            this.BtnImportExcel.Location = new System.Drawing.Point(16, 60);
            this.BtnImportExcel.Name = "BtnImportExcel";
            this.BtnImportExcel.Size = new System.Drawing.Size(436, 30);
            this.BtnImportExcel.StyleController = this.layoutControl1;
            this.BtnImportExcel.TabIndex = 5;
            this.BtnImportExcel.Text = UiStrings.ImportExcelButtonText();
            this.BtnImportExcel.Click += new System.EventHandler(this.BtnImportExcel_Click);
            // 
            // Root
            // 
            this.Root.AppearanceGroup.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Root.AppearanceGroup.Options.UseFont = true;
            this.Root.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Root.AppearanceItemCaption.Options.UseFont = true;
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem5,
            this.layoutControlItem6,
            this.layoutControlItem8,
            this.layoutControlItem7,
            this.layoutControlItem9});
            this.Root.Name = "Root";
            this.Root.OptionsPrint.AppearanceGroupCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Root.OptionsPrint.AppearanceGroupCaption.Options.UseFont = true;
            this.Root.OptionsPrint.AppearanceItem.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Root.OptionsPrint.AppearanceItem.Options.UseFont = true;
            this.Root.OptionsPrint.AppearanceItemControl.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Root.OptionsPrint.AppearanceItemControl.Options.UseFont = true;
            this.Root.OptionsPrint.AppearanceItemText.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 8.999999F);
            this.Root.OptionsPrint.AppearanceItemText.Options.UseFont = true;
            this.Root.Size = new System.Drawing.Size(911, 552);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.LkpStore;
            this.layoutControlItem1.Location = new System.Drawing.Point(300, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 6, 3, 3);
            this.layoutControlItem1.Size = new System.Drawing.Size(194, 44);
            this.layoutControlItem1.Text = UiStrings.StoreCaption();
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.Gc;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 80);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(885, 446);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.LkpCatItem;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = UiStrings.CategoryCaption();
            this.layoutControlItem3.Location = new System.Drawing.Point(698, 0);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 6, 3, 3);
            this.layoutControlItem3.Size = new System.Drawing.Size(187, 44);
            this.layoutControlItem3.Text = UiStrings.CategoryCaption();
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.LkpType;
            this.layoutControlItem4.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem4.CustomizationFormText = UiStrings.CategoryCaption();
            this.layoutControlItem4.Location = new System.Drawing.Point(137, 0);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 6, 3, 3);
            this.layoutControlItem4.Size = new System.Drawing.Size(163, 44);
            this.layoutControlItem4.Text = UiStrings.ItemTypeCaption();
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.LkpUnit;
            this.layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem5.CustomizationFormText = UiStrings.CategoryCaption();
            this.layoutControlItem5.Location = new System.Drawing.Point(494, 0);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 6, 3, 3);
            this.layoutControlItem5.Size = new System.Drawing.Size(204, 44);
            this.layoutControlItem5.Text = UiStrings.UnitLayoutCaption();
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.CkAutoCode;
            this.layoutControlItem6.Location = new System.Drawing.Point(33, 0);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new System.Drawing.Size(104, 44);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnImportExcel;
            this.layoutControlItem8.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(442, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.BtnSave;
            this.layoutControlItem7.Location = new System.Drawing.Point(442, 44);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Size = new System.Drawing.Size(443, 36);
            this.layoutControlItem7.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.BtnPercentSet;
            this.layoutControlItem9.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(33, 44);
            this.layoutControlItem9.TextVisible = false;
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
            // FrmItemsQuickAdd
            // 
            this.AcceptButton = this.BtnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(911, 552);
            this.Controls.Add(this.layoutControl1);
            this.Name = "FrmItemsQuickAdd";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Text = UiStrings.FormCaption();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.LkpUnit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCatItem.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpType.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CkAutoCode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
