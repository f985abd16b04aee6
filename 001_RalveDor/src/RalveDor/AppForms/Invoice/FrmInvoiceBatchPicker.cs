/*
 * Shows a modal grid dialog that lets the user split one invoice line's quantity across stock
 * batches, in one of two modes chosen at construction. In sale allocation mode it pre-fills chosen
 * quantities from unexpired batches and lets the user adjust them. In purchase receive mode it
 * collects new batch rows with dates, quantity and unit cost. The constructor copies the caller's
 * table, adds any missing columns, binds the grid and then either allocates or seeds rows; each
 * cell edit re-runs the per-row status rules and the summary labels. Accept commits pending edits,
 * builds Result from rows with a positive chosen quantity, and closes with OK only when the mode's
 * checks pass, including that the quantities sum to the required quantity.
 */
using RalveDor.Classes;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public sealed class FrmInvoiceBatchPicker : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Width in days of the near-expiry window. A batch expiring between today and today plus
        /// this many days is flagged, coloured amber and counted; a batch dated before today counts
        /// as expired instead.
        /// </summary>
        private const int NearExpiryDays = 30;
        private readonly int _itemUnitId;
        private readonly int _storeId;
        private readonly decimal _requiredQty;
        /// <summary>
        /// Working copy of the caller's rows. The grid binds to it, and every edit, status note and
        /// allocation is written here, not into the caller's table.
        /// </summary>
        private readonly DataTable _source;
        private readonly InvoiceBatchPickerMode _mode;
        private readonly string _itemName;
        private IContainer components;
        private DevExpress.XtraEditors.PanelControl pnlHeader;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.LabelControl lblSub;
        private DevExpress.XtraEditors.PanelControl pnlSummary;
        private DevExpress.XtraEditors.LabelControl lblInfo;
        private DevExpress.XtraEditors.LabelControl lblTotals;
        private DevExpress.XtraEditors.PanelControl pnlBody;
        private DevExpress.XtraGrid.GridControl gc;
        private DevExpress.XtraGrid.Views.Grid.GridView gv;
        private DevExpress.XtraEditors.PanelControl pnlFooter;
        private DevExpress.XtraEditors.LabelControl lblFooterHint;
        private DevExpress.XtraEditors.SimpleButton btnAuto;
        private DevExpress.XtraEditors.SimpleButton btnInfo;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnCancel;

        /// <summary>
        /// Parameterless form: sale mode, no item, no store, an empty table and a required quantity
        /// of 1. Auto-allocation therefore runs over no rows.
        /// </summary>
        public FrmInvoiceBatchPicker() : this(0, 0, 1M, null, InvoiceBatchPickerMode.SaleAllocate, null)
        {
        }

        /// <summary>
        /// Replaced only by Accept, with rows whose chosen quantity is above zero. It starts as an
        /// empty list.
        /// </summary>
        public List<InvoiceBatchAllocation> Result { get; private set; } = new List<InvoiceBatchAllocation>();

        public FrmInvoiceBatchPicker(int itemUnitId, int storeId, decimal requiredQty, DataTable source,
            InvoiceBatchPickerMode mode = InvoiceBatchPickerMode.SaleAllocate, string itemName = null)
        {
            _itemUnitId = itemUnitId;
            _storeId = storeId;
            // A zero or negative request is replaced by 1, so a caller passing 0 gets a dialog
            // that requires exactly 1 unit.
            _requiredQty = requiredQty <= 0 ? 1 : requiredQty;
            // DataTable.Copy duplicates structure and rows, so edits here never reach the caller's
            // table. A null table becomes an empty one, which EnsureColumns then gives the full
            // column set.
            _source = source?.Copy() ?? new DataTable();
            _mode = mode;
            _itemName = itemName ?? string.Empty;
            InitializeComponent();
            // Runs after the designer code, so these bold fonts and focus colours replace the
            // plain 9-point fonts set there.
            ConfigureGridAppearance();
            // Columns must exist before InitializeControls binds the table and builds grid columns
            // from it. Every row indexer below also relies on them, since DataRow throws for an
            // unknown column name.
            EnsureColumns();
            InitializeText();
            InitializeControls();
            InitializeEvents();
            // Sale mode suggests quantities up front; purchase mode instead makes sure there is at
            // least one row to type into.
            if (_mode == InvoiceBatchPickerMode.SaleAllocate)
            {
                AutoAllocate();
            }
            else
            {
                EnsurePurchaseBatchRows();
            }

            // Evaluates every row's status note and fills the summary labels before the form is
            // first shown.
            RefreshTotals();
        }

        /// <summary>
        /// DevExpress ignores an appearance colour or font unless its matching Use flag is on,
        /// which is why each value is paired with its option.
        /// </summary>
        private void ConfigureGridAppearance()
        {
            gv.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.75F, FontStyle.Bold);
            gv.Appearance.HeaderPanel.Options.UseFont = true;
            gv.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gv.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.25F, FontStyle.Bold);
            gv.Appearance.Row.Options.UseFont = true;
            gv.Appearance.FocusedRow.BackColor = Color.FromArgb(219, 234, 254);
            gv.Appearance.FocusedRow.ForeColor = Color.FromArgb(17, 24, 39);
            gv.Appearance.FocusedRow.Options.UseBackColor = true;
            gv.Appearance.FocusedRow.Options.UseForeColor = true;
            gv.Appearance.HideSelectionRow.BackColor = Color.FromArgb(243, 244, 246);
            gv.Appearance.HideSelectionRow.ForeColor = Color.FromArgb(31, 41, 55);
            gv.Appearance.HideSelectionRow.Options.UseBackColor = true;
            gv.Appearance.HideSelectionRow.Options.UseForeColor = true;
            gv.RowHeight = 34;
        }

        /// <summary>
        /// Sets captions and hints per mode. Purchase mode returns early with the auto-allocate
        /// button hidden; that button's handler does nothing outside sale mode.
        /// </summary>
        private void InitializeText()
        {
            if (_mode == InvoiceBatchPickerMode.PurchaseReceive)
            {
                Text = "إدخال دفعات الشراء";
                lblTitle.Text = "إدخال دفعات الشراء";
                lblSub.Text = "أدخل رقم الدفعة وتاريخ الإنتاج وتاريخ الصلاحية والكمية وسعر الشراء. كل صف ممتلئ يصبح دفعة جديدة قابلة للبيع وفقاً لقاعدة FEFO.";
                lblFooterHint.Text = "اضغط مساحة في خلية الدفعة لاختيار دفعة موردة مسبقاً في حال كان العتاد دفعياً.";
                btnAuto.Visible = false;
                return;
            }

            Text = "توزيع دفعات الصنف";
            lblTitle.Text = "توزيع دفعات الصنف";
            lblSub.Text = "راجع التوزيع المقترح، وعدّل الكميات يدوياً إذا لزم الأمر. لا يمكن اختيار صفّ منتهي الصلاحية أو توزيع أكثر من الكمية المطلوبة.";
            lblFooterHint.Text = "اختر صفاً واحداً بكميته الكاملة، أو صفوفاً متعددة حسب FEFO.";
            btnAuto.Visible = true;
        }

        /// <summary>
        /// Binds the working table, then rebuilds the grid columns from it. The new-item row
        /// appears at the bottom only in purchase mode, so sale users get no row to add batches
        /// even though adding is enabled.
        /// </summary>
        private void InitializeControls()
        {
            gc.DataSource = _source;
            gv.OptionsBehavior.Editable = true;
            gv.OptionsBehavior.AllowAddRows = DevExpress.Utils.DefaultBoolean.True;
            gv.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.True;
            gv.OptionsCustomization.AllowGroup = false;
            gv.OptionsFind.AlwaysVisible = false;
            gv.OptionsSelection.EnableAppearanceFocusedCell = true;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsView.ShowIndicator = false;
            gv.OptionsView.ColumnAutoWidth = false;
            gv.OptionsView.EnableAppearanceEvenRow = true;
            gv.OptionsView.NewItemRowPosition = _mode == InvoiceBatchPickerMode.PurchaseReceive
                ? NewItemRowPosition.Bottom
                : NewItemRowPosition.None;

            ConfigureColumns();
        }

        /// <summary>
        /// These handlers keep the status notes, summary totals and row colours current as the user
        /// edits cells.
        /// </summary>
        private void InitializeEvents()
        {
            gv.InitNewRow += GvOnInitNewRow;
            gv.CellValueChanged += GvOnCellValueChanged;
            gv.RowStyle += GvOnRowStyle;
        }

        /// <summary>
        /// In purchase mode, focuses the first row so typing can start at once; with no rows, it
        /// uses the invalid handle so nothing is focused. Otherwise it just gives the grid keyboard
        /// focus.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            if (_mode == InvoiceBatchPickerMode.PurchaseReceive)
            {
                gv.FocusedRowHandle = gv.RowCount > 0 ? 0 : DevExpress.XtraGrid.GridControl.InvalidRowHandle;
            }
            else
            {
                gc.Focus();
            }
        }

        /// <summary>
        /// Re-running allocation overwrites every hand-edited chosen quantity with the automatic
        /// split.
        /// </summary>
        private void btnAuto_Click(object sender, EventArgs e)
        {
            if (_mode != InvoiceBatchPickerMode.SaleAllocate)
            {
                return;
            }

            AutoAllocate();
            RefreshTotals();
        }

        private void btnInfo_Click(object sender, EventArgs e)
        {
            ShowInvoiceContextPopup();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            Accept();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// KeyPreview is on, so the form sees keys before the grid. Enter with no modifier held
        /// attempts to accept from anywhere, including inside a cell editor, while Shift+Enter or
        /// Ctrl+Enter falls through. Escape cancels without any validation.
        /// </summary>
        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && ModifierKeys == Keys.None)
            {
                Accept();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Routes validation messages through the shared application alert. Callers return right
        /// after, leaving the dialog open for correction.
        /// </summary>
        private static void ShowValidationAlert(string message)
        {
            ClsMain.Instance.ShowValidationAlert(message);
        }

        /// <summary>
        /// Fires when the user starts the bottom new-item row, and only purchase mode fills
        /// defaults. ExpiryDate and Quantity stay unset, and the note holds the fixed new-batch
        /// text until the next status refresh replaces it.
        /// </summary>
        private void GvOnInitNewRow(object sender, InitNewRowEventArgs e)
        {
            if (_mode != InvoiceBatchPickerMode.PurchaseReceive)
            {
                return;
            }

            var row = gv.GetDataRow(e.RowHandle);
            if (row == null)
            {
                return;
            }

            row[ColBatchNo] = string.Empty;
            row[ColProductionDate] = DBNull.Value;
            row[ColSelectedQty] = 1M;
            row[ColUnitCost] = 0M;
            row[ColNote] = "دفعة شراء جديدة - اكتب البيانات";
            row[ColIsExpired] = false;
        }

        private void GvOnCellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Negative handles belong to the new-item row and other non-data rows, which have no
            // DataRow to evaluate.
            if (e.RowHandle < 0)
            {
                return;
            }

            var row = gv.GetDataRow(e.RowHandle);
            if (row == null)
            {
                return;
            }

            // RefreshTotals re-evaluates all rows anyway; this call just brings the edited row up
            // to date first.
            UpdateRowState(row);
            RefreshTotals();
        }

        /// <summary>
        /// Colours each row by its expiry date alone, recomputed on every paint: red for a date
        /// before today, amber for today through NearExpiryDays ahead, default otherwise. For
        /// example, expiry 10 days away is amber, 45 days away is default, and yesterday is red.
        /// </summary>
        private void GvOnRowStyle(object sender, RowStyleEventArgs e)
        {
            if (e.RowHandle < 0)
            {
                return;
            }

            var row = gv.GetDataRow(e.RowHandle);
            if (row == null)
            {
                return;
            }

            var expiry = ToDate(row[ColExpiryDate]);
            var expired = IsExpired(expiry);
            var nearExpiry = !expired && expiry.HasValue && expiry.Value.Date <= DateTime.Today.AddDays(NearExpiryDays);

            if (expired)
            {
                e.Appearance.ForeColor = Color.FromArgb(160, 33, 33);
                e.Appearance.BackColor = Color.FromArgb(255, 241, 241);
            }
            else if (nearExpiry)
            {
                e.Appearance.ForeColor = Color.FromArgb(122, 81, 0);
                e.Appearance.BackColor = Color.FromArgb(255, 249, 230);
            }
        }

        /// <summary>
        /// Adds each expected column with its type only when it is absent. A caller's table may
        /// therefore carry any subset of these columns, and an existing column keeps its original
        /// type.
        /// </summary>
        private void EnsureColumns()
        {
            if (!_source.Columns.Contains(ColBatchID))
            {
                _source.Columns.Add(ColBatchID, typeof(int));
            }

            if (!_source.Columns.Contains(ColBatchNo))
            {
                _source.Columns.Add(ColBatchNo, typeof(string));
            }

            if (!_source.Columns.Contains(ColProductionDate))
            {
                _source.Columns.Add(ColProductionDate, typeof(DateTime));
            }

            if (!_source.Columns.Contains(ColExpiryDate))
            {
                _source.Columns.Add(ColExpiryDate, typeof(DateTime));
            }

            if (!_source.Columns.Contains(ColQuantity))
            {
                _source.Columns.Add(ColQuantity, typeof(decimal));
            }

            if (!_source.Columns.Contains(ColSelectedQty))
            {
                _source.Columns.Add(ColSelectedQty, typeof(decimal));
            }

            if (!_source.Columns.Contains(ColUnitCost))
            {
                _source.Columns.Add(ColUnitCost, typeof(decimal));
            }

            if (!_source.Columns.Contains(ColIsExpired))
            {
                _source.Columns.Add(ColIsExpired, typeof(bool));
            }

            if (!_source.Columns.Contains(ColNote))
            {
                _source.Columns.Add(ColNote, typeof(string));
            }
        }

        private void ConfigureColumns()
        {
            // Clear followed by PopulateColumns rebuilds one grid column per table column, which
            // is why EnsureColumns must run first. ConfigureColumn then captions, sizes and shows
            // the named columns.
            gv.Columns.Clear();

            gv.PopulateColumns();
            ConfigureColumn(ColBatchNo, "رقم الدفعة", 170, true);
            ConfigureColumn(ColProductionDate, "تاريخ الإنتاج", 110, _mode == InvoiceBatchPickerMode.PurchaseReceive);
            ConfigureColumn(ColExpiryDate, "تاريخ الصلاحية", 110, _mode == InvoiceBatchPickerMode.PurchaseReceive);
            ConfigureColumn(ColQuantity, "الكمية المتاحة", 100, false);
            ConfigureColumn(ColSelectedQty, _mode == InvoiceBatchPickerMode.PurchaseReceive ? "الكمية" : "الكمية المختارة", 120, true);
            ConfigureColumn(ColUnitCost, "سعر الشراء", 110, _mode == InvoiceBatchPickerMode.PurchaseReceive);
            ConfigureColumn(ColNote, "الحالة", 230, false);

            HideColumn(ColBatchID);
            HideColumn(ColIsExpired);

            foreach (var columnName in new[] { ColQuantity, ColSelectedQty, ColUnitCost })
            {
                var column = gv.Columns[columnName];
                if (column == null)
                {
                    continue;
                }

                column.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                // Unit cost uses the shared money format; quantities show three decimals, so 2.5
                // appears as 2.500.
                column.DisplayFormat.FormatString = columnName == ColUnitCost ? MelroliaMoneyPrint.BaseColumnFormat : FormatDecimalFormatting;
                column.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                column.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            }

            foreach (var column in new[] { ColProductionDate, ColExpiryDate })
            {
                var dateColumn = gv.Columns[column];
                if (dateColumn == null)
                {
                    continue;
                }

                dateColumn.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                dateColumn.DisplayFormat.FormatString = FormatDateFormatting;
            }

            // These calls run after ConfigureColumn and override its editable flags. The final
            // rule: purchase mode edits batch number, both dates, quantity and cost, while sale
            // mode edits only the chosen quantity.
            if (_mode == InvoiceBatchPickerMode.PurchaseReceive)
            {
                SetColumnEditable(ColBatchNo, true);
                SetColumnEditable(ColProductionDate, true);
                SetColumnEditable(ColExpiryDate, true);
                SetColumnEditable(ColSelectedQty, true);
                SetColumnEditable(ColUnitCost, true);
                SetColumnEditable(ColQuantity, false);
                SetColumnEditable(ColNote, false);
                // Purchase rows do not use available stock, so the column ConfigureColumn just
                // made visible is hidden again.
                HideColumn(ColQuantity);
            }
            else
            {
                SetColumnEditable(ColBatchNo, false);
                SetColumnEditable(ColProductionDate, false);
                SetColumnEditable(ColExpiryDate, false);
                SetColumnEditable(ColQuantity, false);
                SetColumnEditable(ColUnitCost, false);
                SetColumnEditable(ColNote, false);
                SetColumnEditable(ColSelectedQty, true);
            }
        }

        /// <summary>
        /// Ensures purchase mode starts with something to edit. An empty table gets one blank row
        /// holding the whole required quantity; otherwise each passed row without a positive
        /// quantity is set to the required quantity.
        /// </summary>
        private void EnsurePurchaseBatchRows()
        {
            if (_source.Rows.Count == 0)
            {
                var row = _source.NewRow();
                row[ColBatchNo] = string.Empty;
                row[ColProductionDate] = DBNull.Value;
                row[ColExpiryDate] = DBNull.Value;
                row[ColQuantity] = 0M;
                row[ColSelectedQty] = _requiredQty;
                row[ColUnitCost] = 0M;
                row[ColNote] = "دفعة شراء جديدة - اكتب البيانات";
                row[ColIsExpired] = false;
                _source.Rows.Add(row);
                return;
            }

            var rows = SourceRows().ToList();
            foreach (var row in rows)
            {
                // Example: required 12 with passed rows at 0 and 5 become 12 and 5. Their sum of
                // 17 then fails Accept's total check until the user corrects it.
                if (ToDecimal(row[ColSelectedQty]) <= 0)
                {
                    row[ColSelectedQty] = _requiredQty;
                }
                if (row[ColProductionDate] == DBNull.Value)
                {
                    row[ColProductionDate] = DBNull.Value;
                }

                UpdateRowState(row);
            }
        }

        /// <summary>
        /// Greedy split in the table's current row order: each unexpired row takes the smaller of
        /// its available stock and what is still needed, and expired rows get 0. Example: required
        /// 10 with available 4, 8 and 5 gives 4, 6 and 0. If unexpired stock falls short, the gap
        /// remains and Accept rejects the total.
        /// </summary>
        private void AutoAllocate()
        {
            var remaining = _requiredQty;
            foreach (var row in SourceRows())
            {
                // Refreshes IsExpired and the note first; the expiry test below reads the date
                // directly.
                UpdateRowState(row);
                var available = ToDecimal(row[ColQuantity]);
                var take = ToDate(row[ColExpiryDate]).HasValue && IsExpired(ToDate(row[ColExpiryDate]))
                    ? 0
                    : Math.Min(available, remaining);
                // Every row is written here, including rows the user edited by hand.
                row[ColSelectedQty] = take;
                remaining -= take;
            }
        }

        /// <summary>
        /// Derives IsExpired and the status note from the row's current values. Cases are tested in
        /// order and the first match wins, so a row with several problems shows only the earliest
        /// one.
        /// </summary>
        private void UpdateRowState(DataRow row)
        {
            if (row == null)
            {
                return;
            }

            var production = ToDate(row[ColProductionDate]);
            var expiry = ToDate(row[ColExpiryDate]);
            var quantity = ToDecimal(row[ColQuantity]);
            var selected = ToDecimal(row[ColSelectedQty]);
            var expired = IsExpired(expiry);
            row[ColIsExpired] = expired;

            if (_mode == InvoiceBatchPickerMode.PurchaseReceive)
            {
                // Purchase order of checks: missing expiry, production after expiry, no positive
                // quantity, blank batch number (still reported as ready), then ready.
                if (!expiry.HasValue)
                {
                    row[ColNote] = "أدخل تاريخ الصلاحية";
                }
                else if (production.HasValue && production.Value.Date > expiry.Value.Date)
                {
                    row[ColNote] = "تاريخ الإنتاج بعد الصلاحية";
                }
                else if (selected <= 0)
                {
                    row[ColNote] = "أدخل كمية الدفعة";
                }
                else if (string.IsNullOrWhiteSpace(Convert.ToString(row[ColBatchNo])))
                {
                    row[ColNote] = "جاهزة - رقم الدفعة فارغ";
                }
                else
                {
                    row[ColNote] = "جاهزة للإدخال";
                }
            }
            else if (expired)
            {
                row[ColNote] = "منتهية الصلاحية - غير مسموحة";
            }
            else if (selected > quantity)
            {
                row[ColNote] = "الكمية أكبر من المتاح";
            }
            else if (expiry.HasValue && expiry.Value.Date <= DateTime.Today.AddDays(NearExpiryDays))
            {
                row[ColNote] = "قريبة الانتهاء";
            }
            else
            {
                row[ColNote] = "متاحة للبيع";
            }
        }

        private void RefreshTotals()
        {
            // Re-evaluates every row before summing, so the labels never use stale flags. The sums
            // cover all non-deleted rows: chosen quantity, available stock of unexpired rows, and
            // counts of near-expiry and expired rows.
            foreach (var row in SourceRows())
            {
                UpdateRowState(row);
            }

            var allocated = SourceRows().Sum(x => ToDecimal(x[ColSelectedQty]));
            var availableQty = SourceRows().Where(x => !ToBool(x[ColIsExpired])).Sum(x => ToDecimal(x[ColQuantity]));
            var nearExpiryCount = SourceRows().Count(x => IsNearExpiry(ToDate(x[ColExpiryDate])));
            var expiredCount = SourceRows().Count(x => ToBool(x[ColIsExpired]));
            // Falls back to the numeric item unit id when no name was passed.
            var itemName = string.IsNullOrWhiteSpace(_itemName) ? _itemUnitId.ToString() : _itemName;
            if (_mode == InvoiceBatchPickerMode.PurchaseReceive)
            {
                lblInfo.Text = "الصنف: " + itemName + " - راجع الدفعات التي سيتم إنشاؤها عند حفظ مستند الشراء";
                lblTotals.Text = $"المطلوب: {_requiredQty:N3}   کمیة الدفعات المدخلة: {allocated:N3}";
            }
            else
            {
                lblInfo.Text = "الصنف: " + itemName + " - عدّل الكميات اليدوية حسب حاجة العميل";
                lblTotals.Text = $"المطلوب: {_requiredQty:N3}  |  المخصص: {allocated:N3}  |  منتهي: {availableQty:N3}  |  صالح: {nearExpiryCount}  |  منتهي: {expiredCount}";
            }
        }

        /// <summary>
        /// Hands the working table, the required quantity and Result to the shared popup; Result is
        /// still empty until an Accept attempt has run. Any failure is logged and shown as an error
        /// alert instead of escaping the click handler.
        /// </summary>
        private void ShowInvoiceContextPopup()
        {
            try
            {
                FrmInvoiceOrderContextPopup.ShowBatchInsight(this, _itemName, _source, _requiredQty, Result);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Invoice", "FrmInvoiceBatchPicker", null, "حدث خطأ أثناء عرض النافذة المصغرة للدفعات", null, null, null, MelroliaErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("حدث خطأ أثناء عرض النافذة المصغرة للدفعات");
            }
        }

        private void Accept()
        {
            // Commits any cell still being edited and the focused row into its DataRow. Without
            // this, a value typed but not yet left would be missed by the sums and checks.
            gv.CloseEditor();
            gv.UpdateCurrentRow();
            RefreshTotals();
            // Rows with a zero or negative chosen quantity are dropped, so a batch can be left at
            // 0 rather than deleted.
            Result = SourceRows()
                .Where(x => ToDecimal(x[ColSelectedQty]) > 0)
                .Select(BuildAllocation)
                .ToList();

            // Purchase checks run in order and stop at the first failure, leaving the dialog open.
            if (_mode == InvoiceBatchPickerMode.PurchaseReceive)
            {
                if (Result.Count == 0)
                {
                    ShowValidationAlert("أدخل دفعة واحدة على الأقل قبل الحفظ.");
                    return;
                }

                if (Result.Any(x => !x.ExpiryDate.HasValue))
                {
                    ShowValidationAlert("لا يمكن حفظ الدفعة بدون تاريخ صلاحية صحيح.");
                    return;
                }

                if (Result.Any(x => x.ProductionDate.HasValue && x.ExpiryDate.HasValue && x.ProductionDate.Value.Date > x.ExpiryDate.Value.Date))
                {
                    ShowValidationAlert("لا يمكن أن يكون تاريخ الإنتاج بعد تاريخ الصلاحية.");
                    return;
                }

                if (Result.Any(x => x.Quantity <= 0))
                {
                    ShowValidationAlert("الكمية داخل أي دفعة يجب أن تكون أكبر من صفر.");
                    return;
                }

                // The 0.0001 tolerance absorbs decimal entry noise. Example: required 5 with
                // batches 2.5 and 2.4999 differs by exactly 0.0001 and passes, while 2.5 and 2.49
                // differs by 0.01 and is rejected.
                if (Math.Abs(Result.Sum(x => x.Quantity) - _requiredQty) > 0.0001M)
                {
                    ShowValidationAlert($"مجموع الدفعات {Result.Sum(x => x.Quantity):N3} لا يساوي كمية السطر {_requiredQty:N3}.");
                    return;
                }
            }
            else
            {
                if (Result.Count == 0)
                {
                    ShowValidationAlert("اختر دفعة واحدة على الأقل.");
                    return;
                }

                // IsExpired here was set by the RefreshTotals call at the start of Accept.
                if (Result.Any(x => x.IsExpired))
                {
                    ShowValidationAlert("لا يمكن بيع صفّ دفعة منتهي الصلاحية.");
                    return;
                }

                // Scans all rows, not only Result, comparing chosen with available under the same
                // 0.0001 allowance. The batch number shown in the message may be blank.
                foreach (var row in SourceRows())
                {
                    var available = ToDecimal(row[ColQuantity]);
                    if (ToDecimal(row[ColSelectedQty]) > available + 0.0001M)
                    {
                        ShowValidationAlert($"كمية الحجز لدفعة {Convert.ToString(row[ColBatchNo])} تتجاوز المتاح {available:N3}.");
                        return;
                    }
                }

                var total = Result.Sum(x => x.Quantity);
                if (Math.Abs(total - _requiredQty) > 0.0001M)
                {
                    ShowValidationAlert($"مجموع الكميات المخصصة {total:N3} لا يساوي الكمية المطلوبة {_requiredQty:N3}.");
                    return;
                }
            }

            // Reached only when every check for the mode has passed; Result then holds the
            // accepted allocations.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A row deleted in the grid stays in the table as Deleted, and reading its fields throws.
        /// Every consumer reads rows through this filter for that reason.
        /// </summary>
        private IEnumerable<DataRow> SourceRows()
        {
            return _source.Rows.Cast<DataRow>()
                .Where(x => x.RowState != DataRowState.Deleted);
        }

        private string GenerateNextBatchNo()
        {
            var prefix = $"BX{_itemUnitId:D2}{_storeId:D2}";
            var maxSeq = 0;

            foreach (var row in SourceRows())
            {
                var value = Convert.ToString(row[ColBatchNo]) ?? string.Empty;
                if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var tail = value.Substring(prefix.Length);
                if (int.TryParse(tail, out var seq) && seq > maxSeq)
                {
                    maxSeq = seq;
                }
            }

            return prefix + (maxSeq + 1).ToString(DefaultNumberSuffix);
        }

        /// <summary>
        /// Three-decimal display format for the quantity columns.
        /// </summary>
        private static string FormatDecimalFormatting => "N3";
        /// <summary>
        /// Year-month-day display format for both date columns.
        /// </summary>
        private static string FormatDateFormatting => "yyyy-MM-dd";
        private static string DefaultNumberSuffix => "000000000000000000000000000000";

        /// <summary>
        /// Column names shared by the table, the grid columns and every row read. A caller's column
        /// is picked up only if it uses exactly these names.
        /// </summary>
        private const string ColBatchID = "BatchID";
        private const string ColBatchNo = "BatchNo";
        private const string ColProductionDate = "ProductionDate";
        private const string ColExpiryDate = "ExpiryDate";
        private const string ColQuantity = "Quantity";
        private const string ColSelectedQty = "SelectedQty";
        private const string ColUnitCost = "UnitCost";
        private const string ColIsExpired = "IsExpired";
        private const string ColNote = "Note";

        /// <summary>
        /// Looks up the grid column by field name and returns quietly if it is absent. Visible is
        /// forced on because this method is what exposes each named column.
        /// </summary>
        private void ConfigureColumn(string name, string caption, int width, bool editable)
        {
            var column = gv.Columns[name];
            if (column == null)
            {
                return;
            }

            column.Caption = caption;
            column.Visible = true;
            column.Width = width;
            column.OptionsColumn.AllowEdit = editable;
            column.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
        }

        private void HideColumn(string name)
        {
            var column = gv.Columns[name];
            if (column != null)
            {
                column.Visible = false;
            }
        }

        private void SetColumnEditable(string name, bool editable)
        {
            var column = gv.Columns[name];
            if (column != null)
            {
                column.OptionsColumn.AllowEdit = editable;
            }
        }

        /// <summary>
        /// Maps one row to an allocation stamped with the form's item unit and store. Quantity
        /// comes from the chosen quantity, not the available stock, and a row with an empty BatchID
        /// yields 0.
        /// </summary>
        private InvoiceBatchAllocation BuildAllocation(DataRow row)
        {
            return new InvoiceBatchAllocation
            {
                BatchID = ToInt(row[ColBatchID]),
                ItemUnitID = _itemUnitId,
                StoreID = _storeId,
                BatchNo = Convert.ToString(row[ColBatchNo]) ?? string.Empty,
                ProductionDate = ToDate(row[ColProductionDate]),
                ExpiryDate = ToDate(row[ColExpiryDate]),
                Quantity = ToDecimal(row[ColSelectedQty]),
                UnitCost = ToDecimal(row[ColUnitCost]),
                IsExpired = ToBool(row[ColIsExpired]),
                Notes = Convert.ToString(row[ColNote]) ?? string.Empty
            };
        }

        /// <summary>
        /// Clamps to the int range before casting and rounds half to even: 2.5 becomes 2, 3.5
        /// becomes 4, and 3e10 becomes int.MaxValue.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value is int i)
            {
                return i;
            }

            var decValue = ToDecimal(value);
            if (decValue >= int.MaxValue)
            {
                return int.MaxValue;
            }

            if (decValue <= int.MinValue)
            {
                return int.MinValue;
            }

            return (int)decimal.Round(decValue, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Lenient conversion that never throws: null, DBNull, or blank or unparsable text all give
        /// 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0M;
            }

            if (value is decimal d)
            {
                return d;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            if (value is long longValue)
            {
                return longValue;
            }

            if (value is short shortValue)
            {
                return shortValue;
            }

            if (value is byte byteValue)
            {
                return byteValue;
            }

            if (value is bool boolValue)
            {
                return boolValue ? 1M : 0M;
            }

            // Decimal holds magnitudes up to about 7.9E28, so doubles and floats outside ±7.9E28
            // map to 0 instead of overflowing the cast.
            if (value is double dbl)
            {
                return dbl >= -7.9E28 && dbl <= 7.9E28 ? (decimal)dbl : 0M;
            }

            if (value is float floatValue)
            {
                return floatValue >= -7.9E28f && floatValue <= 7.9E28f ? (decimal)floatValue : 0M;
            }

            var s = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0M;
            }

            // Text is tried with the current culture first, then with the invariant culture.
            // NumberStyles.Any accepts group separators, currency symbols and parentheses.
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed))
            {
                return parsed;
            }

            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0M;
        }

        /// <summary>
        /// Real bools pass through, and text such as "true" or "False" parses regardless of case.
        /// Anything else is true only if it converts to a non-zero number, so "1" is true and "abc"
        /// is false.
        /// </summary>
        private static bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is bool b)
            {
                return b;
            }

            var s = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            if (bool.TryParse(s.Trim(), out var boolParsed))
            {
                return boolParsed;
            }

            return ToDecimal(value) != 0;
        }

        /// <summary>
        /// Returns only the date part, so every expiry comparison in the form works in whole days.
        /// Unparsable text gives null, which the rules treat as having no expiry.
        /// </summary>
        private static DateTime? ToDate(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            if (value is DateTime d)
            {
                return d.Date;
            }

            var s = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed))
            {
                return parsed.Date;
            }

            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? (DateTime?)parsed.Date : null;
        }

        /// <summary>
        /// Strictly before today, so a batch expiring today is not yet treated as expired.
        /// </summary>
        private static bool IsExpired(DateTime? expiryDate)
        {
            return expiryDate.HasValue && expiryDate.Value.Date < DateTime.Today;
        }

        /// <summary>
        /// Inclusive at both ends: today through today plus NearExpiryDays.
        /// </summary>
        private static bool IsNearExpiry(DateTime? expiryDate)
        {
            return expiryDate.HasValue
                && expiryDate.Value.Date >= DateTime.Today
                && expiryDate.Value.Date <= DateTime.Today.AddDays(NearExpiryDays);
        }

        /// <summary>
        /// Disposes the designer component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: header, summary and grid body panels plus a footer of right-docked
        /// buttons, laid out right-to-left, borderless and centred on the parent. The constructor
        /// later overrides the texts, fonts and grid options set here.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblSub = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.pnlSummary = new DevExpress.XtraEditors.PanelControl();
            this.lblTotals = new DevExpress.XtraEditors.LabelControl();
            this.lblInfo = new DevExpress.XtraEditors.LabelControl();
            this.pnlBody = new DevExpress.XtraEditors.PanelControl();
            this.gc = new DevExpress.XtraGrid.GridControl();
            this.gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlFooter = new DevExpress.XtraEditors.PanelControl();
            this.lblFooterHint = new DevExpress.XtraEditors.LabelControl();
            this.btnCancel = new DevExpress.XtraEditors.SimpleButton();
            this.btnOk = new DevExpress.XtraEditors.SimpleButton();
            this.btnInfo = new DevExpress.XtraEditors.SimpleButton();
            this.btnAuto = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).BeginInit();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlSummary)).BeginInit();
            this.pnlSummary.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).BeginInit();
            this.pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlFooter)).BeginInit();
            this.pnlFooter.SuspendLayout();
            this.SuspendLayout();
            this.pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.pnlHeader.Appearance.Options.UseBackColor = true;
            this.pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlHeader.Controls.Add(this.lblSub);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(949, 73);
            this.pnlHeader.TabIndex = 0;
            this.lblSub.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.25F);
            this.lblSub.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblSub.Appearance.Options.UseFont = true;
            this.lblSub.Appearance.Options.UseForeColor = true;
            this.lblSub.Appearance.Options.UseTextOptions = true;
            this.lblSub.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblSub.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblSub.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSub.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSub.Location = new System.Drawing.Point(0, 36);
            this.lblSub.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblSub.Name = "lblSub";
            this.lblSub.Padding = new System.Windows.Forms.Padding(14, 0, 14, 8);
            this.lblSub.Size = new System.Drawing.Size(949, 37);
            this.lblSub.TabIndex = 1;
            this.lblSub.Text = "الصنف: XX";
            this.lblTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 13F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Appearance.Options.UseTextOptions = true;
            this.lblTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblTitle.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new System.Windows.Forms.Padding(14, 8, 14, 0);
            this.lblTitle.Size = new System.Drawing.Size(949, 36);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "توزيع دفعات الصنف";
            this.pnlSummary.Appearance.BackColor = System.Drawing.Color.White;
            this.pnlSummary.Appearance.Options.UseBackColor = true;
            this.pnlSummary.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.pnlSummary.Controls.Add(this.lblTotals);
            this.pnlSummary.Controls.Add(this.lblInfo);
            this.pnlSummary.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSummary.Location = new System.Drawing.Point(0, 73);
            this.pnlSummary.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlSummary.Name = "pnlSummary";
            this.pnlSummary.Padding = new System.Windows.Forms.Padding(8, 7, 8, 7);
            this.pnlSummary.Size = new System.Drawing.Size(949, 73);
            this.pnlSummary.TabIndex = 1;
            this.lblTotals.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.25F);
            this.lblTotals.Appearance.ForeColor = System.Drawing.Color.FromArgb(75, 85, 99);
            this.lblTotals.Appearance.Options.UseFont = true;
            this.lblTotals.Appearance.Options.UseForeColor = true;
            this.lblTotals.Appearance.Options.UseTextOptions = true;
            this.lblTotals.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblTotals.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTotals.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTotals.Location = new System.Drawing.Point(10, 36);
            this.lblTotals.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblTotals.Name = "lblTotals";
            this.lblTotals.Padding = new System.Windows.Forms.Padding(8, 2, 8, 7);
            this.lblTotals.Size = new System.Drawing.Size(929, 28);
            this.lblTotals.TabIndex = 1;
            this.lblTotals.Text = "المطلوب: 0.000 | المخصص: 0.000 | منتهي: 0.000 | صالح: 0 | منتهي: 0";
            this.lblInfo.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.lblInfo.Appearance.ForeColor = System.Drawing.Color.FromArgb(44, 62, 80);
            this.lblInfo.Appearance.Options.UseFont = true;
            this.lblInfo.Appearance.Options.UseForeColor = true;
            this.lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblInfo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblInfo.Location = new System.Drawing.Point(10, 9);
            this.lblInfo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Padding = new System.Windows.Forms.Padding(8, 7, 8, 2);
            this.lblInfo.Size = new System.Drawing.Size(929, 27);
            this.lblInfo.TabIndex = 0;
            this.lblInfo.Text = "معلومات إضافية";
            this.pnlBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlBody.Controls.Add(this.gc);
            this.pnlBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBody.Location = new System.Drawing.Point(0, 146);
            this.pnlBody.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlBody.Name = "pnlBody";
            this.pnlBody.Padding = new System.Windows.Forms.Padding(10, 7, 10, 7);
            this.pnlBody.Size = new System.Drawing.Size(949, 262);
            this.pnlBody.TabIndex = 2;
            this.gc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gc.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gc.Location = new System.Drawing.Point(10, 7);
            this.gc.MainView = this.gv;
            this.gc.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gc.Name = "gc";
            this.gc.Size = new System.Drawing.Size(929, 248);
            this.gc.TabIndex = 0;
            this.gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gv });
            this.gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.0F);
            this.gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.gv.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.0F);
            this.gv.Appearance.Row.Options.UseFont = true;
            this.gv.DetailHeight = 288;
            this.gv.GridControl = this.gc;
            this.gv.Name = "gv";
            this.gv.OptionsBehavior.AllowAddRows = DevExpress.Utils.DefaultBoolean.True;
            this.gv.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.True;
            this.gv.OptionsCustomization.AllowGroup = false;
            this.gv.OptionsView.ColumnAutoWidth = false;
            this.gv.OptionsView.EnableAppearanceEvenRow = true;
            this.gv.OptionsView.ShowGroupPanel = false;
            this.gv.OptionsView.ShowIndicator = false;
            this.pnlFooter.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlFooter.Controls.Add(this.lblFooterHint);
            this.pnlFooter.Controls.Add(this.btnCancel);
            this.pnlFooter.Controls.Add(this.btnOk);
            this.pnlFooter.Controls.Add(this.btnInfo);
            this.pnlFooter.Controls.Add(this.btnAuto);
            this.pnlFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlFooter.Location = new System.Drawing.Point(0, 408);
            this.pnlFooter.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Padding = new System.Windows.Forms.Padding(10, 7, 10, 7);
            this.pnlFooter.Size = new System.Drawing.Size(949, 53);
            this.pnlFooter.TabIndex = 3;
            this.lblFooterHint.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.lblFooterHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblFooterHint.Appearance.Options.UseFont = true;
            this.lblFooterHint.Appearance.Options.UseForeColor = true;
            this.lblFooterHint.Appearance.Options.UseTextOptions = true;
            this.lblFooterHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.lblFooterHint.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblFooterHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblFooterHint.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblFooterHint.Location = new System.Drawing.Point(10, 7);
            this.lblFooterHint.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lblFooterHint.Name = "lblFooterHint";
            this.lblFooterHint.Size = new System.Drawing.Size(329, 39);
            this.lblFooterHint.TabIndex = 4;
            this.lblFooterHint.Text = "اختر دفعة وحدة بكميتها الكاملة، أو قلّل الكمية لتوزيعها على عدة دفعات حسب FEFO.";
            this.btnCancel.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10.0F, System.Drawing.FontStyle.Bold);
            this.btnCancel.Appearance.ForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
            this.btnCancel.Appearance.Options.UseFont = true;
            this.btnCancel.Appearance.Options.UseForeColor = true;
            this.btnCancel.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnCancel.Location = new System.Drawing.Point(339, 7);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(110, 39);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "إلغاء";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.btnOk.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnOk.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10.0F, System.Drawing.FontStyle.Bold);
            this.btnOk.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnOk.Appearance.Options.UseBackColor = true;
            this.btnOk.Appearance.Options.UseFont = true;
            this.btnOk.Appearance.Options.UseForeColor = true;
            this.btnOk.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnOk.Location = new System.Drawing.Point(449, 7);
            this.btnOk.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(120, 39);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "تأكيد";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            this.btnInfo.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.75F, System.Drawing.FontStyle.Bold);
            this.btnInfo.Appearance.Options.UseFont = true;
            this.btnInfo.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnInfo.Location = new System.Drawing.Point(569, 7);
            this.btnInfo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnInfo.Name = "btnInfo";
            this.btnInfo.Size = new System.Drawing.Size(140, 39);
            this.btnInfo.TabIndex = 1;
            this.btnInfo.Text = "معلومات إضافية";
            this.btnInfo.Click += new System.EventHandler(this.btnInfo_Click);
            this.btnAuto.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.75F, System.Drawing.FontStyle.Bold);
            this.btnAuto.Appearance.Options.UseFont = true;
            this.btnAuto.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnAuto.Location = new System.Drawing.Point(709, 7);
            this.btnAuto.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnAuto.Name = "btnAuto";
            this.btnAuto.Size = new System.Drawing.Size(230, 39);
            this.btnAuto.TabIndex = 0;
            this.btnAuto.Text = "توزيع تلقائي FEFO";
            this.btnAuto.Click += new System.EventHandler(this.btnAuto_Click);
            this.Appearance.BackColor = System.Drawing.Color.White;
            this.Appearance.Options.UseBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(949, 461);
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.pnlSummary);
            this.Controls.Add(this.pnlHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmInvoiceBatchPicker";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "توزيع دفعات الصنف";
            this.Load += new System.EventHandler(this.Form_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).EndInit();
            this.pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlSummary)).EndInit();
            this.pnlSummary.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).EndInit();
            this.pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlFooter)).EndInit();
            this.pnlFooter.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
