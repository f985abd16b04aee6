/*
 * Shows a stock movement report for one item unit. The user picks the unit, an optional store and
 * a date range, and the table returned by OpsInventoryReports.GetItemKardex_ByTransactions fills a
 * read-only grid that has a row number, numeric formats, sums and red highlighting for negative
 * values. Item and store lookups load once on a background thread, and concurrent callers share
 * the same in-flight task; LoadData awaits them before it reads any filter editor. Each load
 * cancels the previous request through a shared CancellationTokenSource, disables the filters
 * under an overlay and re-enables them in a finally block. Cost columns are hidden unless a screen
 * permission allows them, and print and export hand the grid itself to ClsMain routines.
 */
using DevExpress.XtraPrinting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Data;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using Localization2;

namespace RalveDor.AppReports.Inventory
{
    /// <summary>
    /// Borderless right-to-left form. The constructor builds the grid columns once, and each load
    /// only swaps the data source underneath them.
    /// </summary>
    public class RptInventoryStockTransaction : XtraForm
    {
        #region Properties

        /// <summary>
        /// Read only in the Load handler, together with AutoLoadData, so both must be set before
        /// the form loads to take effect.
        /// </summary>
        public int? SelectedItemId { get; set; } = null;
        public bool AutoLoadData { get; set; } = false;
        /// <summary>
        /// Holds the item lookup table in Dt_Get_LkpItem. LoadLookupsOnceAsync replaces it, and
        /// LoadItemMovementData searches it for the item's unit rows.
        /// </summary>
        Item xItem = new Item();
        Stores xStores = new Stores();
        /// <summary>
        /// Token source for the most recent LoadData run. Every load replaces it, and
        /// CancelOverlayAndSource cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Result fields hidden after the grid is built. Names that have no column are skipped.
        /// </summary>
        private static readonly string[] HiddenFields = new string[]
        {
                    UiStrings.bAb(),
                    UiStrings.cVh(),
                    UiStrings.cVI(),
                    UiStrings.cdZ(),
                    UiStrings.mG(),
                    UiStrings.cVi(),
                    UiStrings.UnitIdField(),
                    UiStrings.hW(),
                    UiStrings.tt(),
                    UiStrings.iO(),
                    UiStrings.nE()
        };

        /// <summary>
        /// Fields hidden, and removed from the column chooser, when the screen permission denies
        /// cost visibility.
        /// </summary>
        private static readonly string[] CostValueFields = new[]
        {
            UiStrings.PriceField(),
            UiStrings.aEX(),
            UiStrings.Np(),
            UiStrings.cuu(),
            UiStrings.cuv(),
            UiStrings.cuw(),
            UiStrings.cux(),
            UiStrings.cVJ(),
            UiStrings.ma(),
            UiStrings.cuZ()
        };
        /// <summary>
        /// CancelOverlayAndSource closes and clears this handle whenever it is set.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Lookup load currently in flight, or null. A second caller awaits it instead of starting
        /// another query.
        /// </summary>
        private Task _lookupsLoadingTask;
        /// <summary>
        /// Set only after a successful lookup load, so a failed load leaves it false and the next
        /// call tries again.
        /// </summary>
        private bool _lookupsLoaded;

        private IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private GridControl Gc;
        private GridView Gv;
        private LayoutControlItem layoutControlItem7;
        private SimpleButton BtnPrint;
        private PanelControl PnlTop;
        private LayoutControl layoutControl2;
        private SimpleButton BtnLoad;
        private GridLookUpEdit LkpItem;
        private GridView gridView1;
        private LayoutControlGroup layoutControlGroup2;
        private LayoutControlGroup layoutControlGroup3;
        private LayoutControlItem layoutControlItem11;
        private LayoutControlItem layoutControlItem12;
        private LayoutControlItem layoutControlItem15;
        private LayoutControlItem layoutControlItem1;
        private GridLookUpEdit LkpStore;
        private GridView gridView21;
        private LayoutControlItem layoutControlItem3;
        private GridLookUpEdit LkpCatItem;
        private GridView gridLookUpEdit1View;
        private LayoutControlItem layoutControlItem10;
        private DateEdit TxtDateTo;
        private DateEdit TxtDateFrom;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem2;
        private SimpleButton BtnExport;
        private LayoutControlItem layoutControlItem4;

        #endregion

        /// <summary>
        /// SetupDetailGrid needs Gc.MainView, so it must run after InitializeComponent. Enter in
        /// any of the four filter editors starts a load.
        /// </summary>
        public RptInventoryStockTransaction()
        {
            InitializeComponent();
            SetupDetailGrid();
            LkpItem.KeyDown += LkpItem_KeyDown;
            LkpStore.KeyDown += LkpStore_KeyDown;
            TxtDateFrom.KeyDown += TxtDateFrom_KeyDown;
            TxtDateTo.KeyDown += TxtDateTo_KeyDown;
            // Both closing events call CancelOverlayAndSource. The second call finds both fields
            // already null and does nothing.
            this.FormClosed += OnFormClosed;
        }

        /// <summary>
        /// ColumnByFieldName returns null for a missing field, so HiddenFields may name fields that
        /// the result never contains.
        /// </summary>
        private void HideInactiveDetailFields(GridView view)
        {
            foreach (string fieldName in HiddenFields)
            {
                GridColumn column = view.Columns.ColumnByFieldName(fieldName);
                if (column != null)
                    column.Visible = false;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling here means a LoadData still awaiting its query sees its token cancelled
            // and returns without binding data to a closing form.
            CancelOverlayAndSource();
            base.OnFormClosing(e);
        }
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            CancelOverlayAndSource();
        }

        private void CancelOverlayAndSource()
        {
            // The field is copied and cleared before any work, so a repeated call or a new load
            // never reuses a disposed source. Cancel sits in a try because the source may already
            // be disposed.
            CancellationTokenSource source = _cts;
            _cts = null;
            if (source != null)
            {
                try { if (!source.IsCancellationRequested) source.Cancel(); }
                catch (ObjectDisposedException) { }
                source.Dispose();
            }

            IOverlaySplashScreenHandle overlay = _overlay;
            _overlay = null;
            if (overlay != null)
            {
                // Closing errors are swallowed because the form may already be tearing down its
                // controls.
                try { SplashScreenManager.CloseOverlayForm(overlay); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Rebuilds every column of the main view from scratch inside BeginUpdate/EndUpdate. It
        /// returns early if the main view is not a GridView.
        /// </summary>
        private void SetupDetailGrid()
        {
            GridView view = Gc.MainView as GridView;
            if (view == null)
                return;
            view.BeginUpdate();
            view.Columns.Clear();
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowAutoFilterRow = true;
            view.OptionsDetail.EnableMasterViewMode = false;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new System.Drawing.Font(view.Appearance.HeaderPanel.Font, System.Drawing.FontStyle.Bold);
            // Removing the handler before adding it keeps exactly one subscription if this method
            // runs again.
            view.RowCellStyle -= Gv_RowCellStyle;
            view.RowCellStyle += Gv_RowCellStyle;

            // Unbound row-number column. ListSourceRowIndex is the row's index in the bound table,
            // so the first table row shows 1 and the number stays with its row when the grid is
            // sorted.
            GridColumn cIdx = view.Columns.AddVisible(UiStrings.NW(), UiStrings.NoHeader());
            cIdx.UnboundType = UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            view.CustomUnboundColumnData += (s, e) => { if (e.Column == cIdx && e.IsGetData) e.Value = e.ListSourceRowIndex + 1; };

            GridColumn colReportDate = view.Columns.AddVisible(UiStrings.cuq(), UiStrings.wf());
            colReportDate.DisplayFormat.FormatType = FormatType.DateTime;
            colReportDate.DisplayFormat.FormatString = UiStrings.BDy();

            view.Columns.AddVisible(UiStrings.mi(), UiStrings.Zk());
            view.Columns.AddVisible(UiStrings.mn(), UiStrings.cuR());
            view.Columns.AddVisible(UiStrings.Xo(), UiStrings.XK());
            view.Columns.AddVisible(UiStrings.nG(), UiStrings.cur());
            view.Columns.AddVisible(UiStrings.nD(), UiStrings.awo());
            view.Columns.AddVisible(UiStrings.My(), UiStrings.bvx());
            view.Columns.AddVisible(UiStrings.ItemCodeField(), UiStrings.aDq());
            view.Columns.AddVisible(UiStrings.ItemNameField(), UiStrings.XJ());
            view.Columns.AddVisible(UiStrings.cuS(), UiStrings.cmB());
            view.Columns.AddVisible(UiStrings.cus(), UiStrings.cmb());
            view.Columns.AddVisible(UiStrings.cuT(), UiStrings.aE());
            view.Columns.AddVisible(UiStrings.PriceField(), UiStrings.cut());
            view.Columns.AddVisible(UiStrings.Np(), UiStrings.cuU());
            view.Columns.AddVisible(UiStrings.cuu(), UiStrings.cuV());
            view.Columns.AddVisible(UiStrings.cuv(), UiStrings.cuW());
            view.Columns.AddVisible(UiStrings.cuw(), UiStrings.cuX());
            view.Columns.AddVisible(UiStrings.cux(), UiStrings.cuY());
            view.Columns.AddVisible(UiStrings.ma(), UiStrings.cuy());
            view.Columns.AddVisible(UiStrings.cuZ(), UiStrings.cuz());
            view.Columns.AddVisible(UiStrings.ne(), UiStrings.ctX());
            view.Columns.AddVisible(UiStrings.tr(), UiStrings.aXN());
            view.Columns.AddVisible(UiStrings.HA(), UiStrings.Ha());
            view.Columns.AddVisible(UiStrings.cVA(), UiStrings.cVa());

            // Quantity and amount columns get numeric formatting and far alignment. Only the nD
            // field uses the second format string.
            string[] totalCols = { UiStrings.cuS(), UiStrings.cus(), UiStrings.cuT(), UiStrings.PriceField(), UiStrings.Np(), UiStrings.nD(), UiStrings.cuu(), UiStrings.cuv(), UiStrings.cuw(), UiStrings.cux(), UiStrings.ma(), UiStrings.cuZ() };
            foreach (var col in totalCols)
            {
                if (view.Columns[col] != null)
                {
                    view.Columns[col].DisplayFormat.FormatType = FormatType.Numeric;
                    view.Columns[col].DisplayFormat.FormatString = col == UiStrings.nD() ? UiStrings.bPv() : UiStrings.bEG();
                    view.Columns[col].AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }
            }

            // Replaces any existing summaries with a single Sum, so repeated setup never stacks
            // totals. A column that does not exist is skipped.
            void AddDetailSummary(string fieldName, string format)
            {
                GridColumn column = view.Columns[fieldName];
                if (column == null)
                    return;
                column.Summary.Clear();
                column.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, fieldName, MelroliaMoneyPrint.SummaryFormat(format)));
            }

            // Only these five columns get footer sums; the other numeric columns are only
            // formatted.
            AddDetailSummary(UiStrings.cuS(), UiStrings.cVB());
            AddDetailSummary(UiStrings.cus(), UiStrings.cVb());
            AddDetailSummary(UiStrings.cuu(), UiStrings.cVC());
            AddDetailSummary(UiStrings.cuv(), UiStrings.cVc());
            AddDetailSummary(UiStrings.ma(), UiStrings.cVD());
            // Inactive and cost columns are hidden before best-fit runs, so only the remaining
            // visible columns are measured.
            HideInactiveDetailFields(view);
            ApplyCostVisibility(view);
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "RptInventoryStockTransaction.DetailBestFit", 100);
            view.EndUpdate();
        }
        private static void ApplyCostVisibility(GridView view)
        {
            // The second out value is discarded; only canSeeCost decides cost visibility.
            MelroliaReportCostGuard.ReadScreenPermission("RptInventoryStockTransaction", "RptInventoryStockTransaction", out bool canSeeCost, out _);
            foreach (string fieldName in CostValueFields)
                SetCostColumnVisibility(view.Columns[fieldName], canSeeCost);
        }

        /// <summary>
        /// Only ever hides columns and never shows them, so a cost field hidden by HiddenFields
        /// stays hidden even with permission. Clearing ShowInCustomizationForm stops the user from
        /// adding it back through the column chooser.
        /// </summary>
        private static void SetCostColumnVisibility(GridColumn column, bool canSeeCost)
        {
            if (column == null || canSeeCost)
                return;

            column.Visible = false;
            column.OptionsColumn.ShowInCustomizationForm = false;
        }
        /// <summary>
        /// Red numbers for negative total values
        /// </summary>
        private void Gv_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            GridView view = sender as GridView;
            if (view == null)
                return;
            // Only these two fields are checked. Every other cell keeps its normal appearance.
            if (e.Column.FieldName == UiStrings.cuT() || e.Column.FieldName == UiStrings.cuZ())
            {
                object raw = view.GetRowCellValue(e.RowHandle, e.Column.FieldName);
                // Null and DBNull count as 0 and are not highlighted. For example, -3.5 gets a
                // light pink background with dark red text.
                decimal val = raw == null || raw == DBNull.Value ? 0m : Convert.ToDecimal(raw);
                if (val < 0)
                {
                    e.Appearance.BackColor = System.Drawing.Color.LightPink;
                    e.Appearance.ForeColor = System.Drawing.Color.DarkRed;
                }
            }
        }
        /// <summary>
        /// Loads data for a specific item from Movement Sheet.
        /// Sets LkpItem value.
        /// </summary>
        /// <param name="itemId">Item ID to load</param>
        public async Task LoadItemMovementData(int itemId)
        {
            try
            {
                // Lookups must be bound first so the item's row can be found in LkpItem. Its
                // ValueMember is the unit row id, so the item's first unit row is selected.
                await LoadLookupsAsync(showErrors: true);

                // Filters the lookup table by item id and takes the first matching unit row. If
                // nothing matches, EditValue becomes null and itemUnitId becomes 0, and LoadData
                // then shows its information message and returns without querying.
                DataRow[] unitRows = xItem.Dt_Get_LkpItem.Select(nameof(Item.Col.Item_Id) + " = " + itemId);
                LkpItem.EditValue = unitRows.Length > 0 ? unitRows[0][UiStrings.UnitIdField()] : null;
                int itemUnitId = LkpItem.EditValue as int? ?? 0;

                var repo = new OpsInventoryReports();

                int? storeId = LkpStore.EditValue as int?;

                // The first-movement query runs off the UI thread. A null store id is passed
                // through unchanged to the repository.
                DateTime? firstMovement = await Task.Run(() =>
                    repo.GetFirstTransactionDateForItem(itemUnitId, storeId));

                // Writes the default dates into both editors and returns the range. Only the start
                // date is moved afterwards.
                MelroliaReportDateGuard.FiscalDateRange range =
                    MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);

                // The first movement is clamped into the range. A date before FiscalStart becomes
                // FiscalStart, a date after DefaultTo becomes DefaultTo, and with no movement the
                // default start date stays.
                if (firstMovement.HasValue)
                {
                    DateTime from = firstMovement.Value.Date;
                    if (from < range.FiscalStart)
                        from = range.FiscalStart;

                    if (from > range.DefaultTo)
                        from = range.DefaultTo;

                    TxtDateFrom.EditValue = from;
                }

                // LoadData reads the editors just set, and the title is built afterwards from the
                // text the lookups now show.
                await LoadData();

                string itemText = LkpItem.Text;
                string storeText = storeId.HasValue
                    ? UiStrings.lHV() + LkpStore.Text
                    : UiStrings.EmptyValueText();

                Text = UiStrings.fHW() + itemText + storeText;
            }

            catch (Exception ex)
            {
                // Errors from the unit lookup, the first-movement query or the date range land
                // here, logged with the item id. LoadData reports its own query errors.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.lHv(), UiStrings.aIB(), null, UiStrings.lHW(),
                    null, UiStrings.aaf(), itemId.ToString(), MelroliaErrorSeverity.Error);
                MessageBox.Show(UiStrings.lHw(), UiStrings.aIb(),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Three cases: already loaded returns at once, a load in flight is awaited, and otherwise
        /// a new load starts. A joining caller inherits the first caller's showErrors value, so a
        /// silent initial load shows no message even to a caller that asked for one.
        /// </summary>
        private async Task LoadLookupsAsync(bool showErrors)
        {
            if (_lookupsLoaded)
                return;
            if (_lookupsLoadingTask != null)
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which
                // LoadLookupsOnceAsync needs because it touches controls.
                await _lookupsLoadingTask.ConfigureAwait(true);
                return;
            }

            _lookupsLoadingTask = LoadLookupsOnceAsync(showErrors);
            try
            {
                await _lookupsLoadingTask.ConfigureAwait(true);
            }
            finally
            {
                // Clearing the task in finally lets a later call start a fresh attempt after a
                // failure.
                _lookupsLoadingTask = null;
            }
        }

        private async Task LoadLookupsOnceAsync(bool showErrors)
        {
            // Current selections are captured before rebinding and written back afterwards, so a
            // value chosen before the lookups arrived is kept.
            object itemValue = LkpItem.EditValue;
            object storeValue = LkpStore.EditValue;

            try
            {
                // A fresh Item is queried inside Task.Run, so the shared xItem is only assigned
                // back on the UI thread.
                LookupData lookupSnapshot = await Task.Run(() =>
                {
                    Item item = new Item();
                    return new LookupData
                    {
                        Items = item.Data_Get_ItemsForMovements(),
                        Stores = MelroliaLookupCacheService.GetStores(false)
                    };
                }).ConfigureAwait(true);

                // A null result becomes an empty table, so binding and the later Select never see
                // null.
                xItem.Dt_Get_LkpItem = lookupSnapshot.Items ?? new DataTable();
                xStores.Dt_Get_Lkp = lookupSnapshot.Stores ?? new DataTable();

                InitializeLkp(LkpItem, xItem.Dt_Get_LkpItem, UiStrings.ItemCodeField(),
                    UiStrings.UnitIdField());

                // Only the store lookup passes a default column, so it can preselect a row.
                // RestorePopupValue then overrides that with any earlier selection.
                InitializeLkp(LkpStore, xStores.Dt_Get_Lkp,
                    UiStrings.Xo(),
                    UiStrings.hW(),
                    UiStrings.ByJ());

                RestorePopupValue(LkpItem, itemValue);
                RestorePopupValue(LkpStore, storeValue);
                _lookupsLoaded = true;
            }
            catch (Exception ex)
            {
                // On failure _lookupsLoaded stays false. The message box appears only when
                // showErrors is true.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.lHX(), UiStrings.aIB(), null, UiStrings.lHx(), null, null, null, MelroliaErrorSeverity.Error);
                if (showErrors)
                    MessageBox.Show(UiStrings.lHY(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void RestorePopupValue(GridLookUpEdit lkp, object value)
        {
            // Null and DBNull are not restored, so a default chosen by InitializeLkp survives.
            if (lkp == null || value == null || value == DBNull.Value)
                return;

            lkp.EditValue = value;
        }

        /// <summary>
        /// Loads item movement from Movement Sheet.
        /// </summary>
        private async Task LoadData()
        {
            // Cancelling the previous token makes an older run drop its result when its query
            // returns. A fresh source is created for this run.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken cancellationToken = _cts.Token;

            // Lookups must be bound before the editors are read, otherwise LkpItem has no value to
            // report.
            await LoadLookupsAsync(true);

            int? storeId = LkpStore.EditValue as int?;
            int? itemUnitId = LkpItem.EditValue as int?;
            // The fallback range is used only when a date editor is empty.
            MelroliaReportDateGuard.FiscalDateRange range = MelroliaReportDateGuard.GetDefaultRange(0, null);
            DateTime fromDate = TxtDateFrom.EditValue as DateTime? ?? range.DefaultFrom;
            DateTime toDate = TxtDateTo.EditValue as DateTime? ?? range.DefaultTo;

            if (!itemUnitId.HasValue)
            {
                MessageBox.Show(UiStrings.lHy(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Controls are disabled before the overlay appears. The finally block re-enables them
            // on every path, including the cancellation return.
            SetControlsEnabled(false);
            using (IOverlaySplashScreenHandle overlay = SplashScreenManager.ShowOverlayForm(Gc))
            {
                try
                {
                    try
                    {
                        var repo = new OpsInventoryReports();
                        // The token is checked when the task starts and is also passed to
                        // Task.Run, so a run cancelled early ends in the silent
                        // OperationCanceledException catch. The query itself does not receive the
                        // token, so a later cancellation only discards its result.
                        DataTable kardex = await Task.Run(() =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            return repo.GetItemKardex_ByTransactions(fromDate, toDate, itemUnitId.Value, storeId);
                        }, cancellationToken);

                        if (cancellationToken.IsCancellationRequested)
                            return;

                        // Binding happens between BeginDataUpdate and EndDataUpdate, and the
                        // columns built in SetupDetailGrid pick up the table's fields by name.
                        GridView view = (GridView)Gc.MainView;
                        view.BeginDataUpdate();
                        Gc.DataSource = kardex;
                        MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "RptInventoryStockTransaction.DetailBestFit", 100);
                        view.EndDataUpdate();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.lHZ(), UiStrings.aIB(), null, UiStrings.lHz(), null, null, null, MelroliaErrorSeverity.Error);
                        MessageBox.Show(UiStrings.lhA(), UiStrings.aIb(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    SetControlsEnabled(true);
                }
            }
        }

        /// <summary>
        /// BtnExport is not in this list, so export stays clickable while a load runs.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpStore.Enabled = enabled;
            LkpItem.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// An async void handler has no caller to catch its errors, so anything LoadData throws is
        /// reported here. The key handlers call it with null arguments, which it never reads.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadData();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.lHs(), UiStrings.aIB(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void SendPrint(object sender, EventArgs e)
        {
            // An empty editor falls back to today here, whereas LoadData falls back to the fiscal
            // default range.
            DateTime fromDate = TxtDateFrom.EditValue as DateTime? ?? DateTime.Today;
            DateTime toDate = TxtDateTo.EditValue as DateTime? ?? DateTime.Today;
            ClsMain.Instance.ShowGeneralReport(
                UiStrings.cVE(),
                UiStrings.cVe(),
                fromDate,
                toDate,
                Gc,
                UiStrings.cVF(), null, null, null, true, this.Name, this);
        }

        private void ExportData(object sender, EventArgs e)
        {
            // The title is the form caption, plus a separator and the trimmed item text when that
            // text is not blank.
            string title = this.Text;
            string itemText = (LkpItem?.Text ?? UiStrings.EmptyValueText()).Trim();
            if (!string.IsNullOrWhiteSpace(itemText))
                title = title + UiStrings.PayTypeSeparator() + itemText;

            DateTime? fromDate = TxtDateFrom.EditValue as DateTime? ?? DateTime.Today;
            DateTime? toDate = TxtDateTo.EditValue as DateTime? ?? DateTime.Today;
            ClsMain.Instance.ExportToExel(
                title,
                Gc,
                this,
                UiStrings.cVE(),
                UiStrings.cVe(),
                fromDate,
                toDate,
                UiStrings.cVF(),
                null, null, null, true, null, null, null,
                MelroliaPrintTemplate.Analytical,
                MelroliaExportFormats.Grid,
                null);
        }

        /// <summary>
        /// Binds a lookup with starts-with popup filtering and null allowed. When defaultColumn
        /// exists, it preselects the first row whose value is not "0" and whose flag is true: for
        /// rows (0,true), (5,false), (7,true) it selects 7.
        /// </summary>
        public void InitializeLkp(
            GridLookUpEdit lkp,
            DataTable dataSource,
            string displayMember,
            string valueMember, string defaultColumn = null)
        {
            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.NullText = UiStrings.EmptyValueText();
            lkp.Properties.AllowNullInput = DefaultBoolean.True;
            lkp.Properties.TextEditStyle = TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
            {
                foreach (DataRow row in dataSource.Rows)
                {
                    if (row[valueMember].ToString() != "0" && Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        break;
                    }
                }
            }

            // Popup columns are regenerated from the data source. The value and default columns
            // are hidden, and known fields get captions through a case-insensitive map.
            var view = lkp.Properties.View;
            if (view != null)
            {
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);
                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsBehavior.Editable = false;

                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                if (!string.IsNullOrEmpty(defaultColumn) && view.Columns[defaultColumn] != null)
                    view.Columns[defaultColumn].Visible = false;

                var colNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {UiStrings.ItemCodeField(), UiStrings.aDq() },
                    {UiStrings.MZ(), UiStrings.XI() },
                    {UiStrings.My(), UiStrings.cVf() },
                    {UiStrings.ItemNameField(), UiStrings.XJ() },
                    {UiStrings.Xo(), UiStrings.XK() },
                    {UiStrings.mf(), UiStrings.aXP() },
                    {UiStrings.ByJ(), UiStrings.bwg() },
                    {UiStrings.cVG(), UiStrings.Lm() }
                };

                foreach (GridColumn col in view.Columns)
                {
                    if (colNames.TryGetValue(col.FieldName, out var key))
                        col.Caption = key;
                }
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "RptInventoryStockTransaction.LookupBestFit", 80);
            }
        }

        private void RptInventoryStockTransaction_Load(object sender, EventArgs e)
        {
            // Default dates are applied first, then the lookup load is deferred through
            // RunDelayed.
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo); MelroliaUiPerformanceHelper.RunDelayed(this, "RptInventoryStockTransaction.InitialLoad", InitialLoadLookups, 500, 700);

            if (AutoLoadData)
            {
                if (SelectedItemId.HasValue)
                {
                    // The item loads after the form is shown. LoadItemMovementData awaits the
                    // lookups itself, joining the deferred load if it is in flight or starting one
                    // if it has not run yet.
                    this.Shown += async (s, args) =>
                    {
                        await LoadItemMovementData(SelectedItemId.Value);
                    };
                }
            }
        }

        private void InitialLoadLookups()
        {
            // The task is discarded on purpose. LoadLookupsAsync logs its own failures, and with
            // showErrors false it shows no message.
            _ = LoadLookupsAsync(false);
        }

        #region Navigation and Print.

        private void LkpItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled stops the editor from also processing Enter, and the load starts through the
            // same path as the button.
            if (e.KeyCode == Keys.Enter) { e.Handled = true; BtnLoad_Click(null, null); }
        }
        private void LkpStore_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = true; BtnLoad_Click(null, null); }
        }
        private void TxtDateFrom_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = true; BtnLoad_Click(null, null); }
        }
        private void TxtDateTo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = true; BtnLoad_Click(null, null); }
        }

        #endregion

        /// <summary>
        /// Only the designer container is disposed here. The token source and overlay are released
        /// by the closing handlers.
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
        /// Builds the layout: a top panel holding the filters and buttons, the result grid below
        /// it, BtnLoad as the accept button and right-to-left mirroring.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            PnlTop = new PanelControl();
            layoutControl2 = new LayoutControl();
            BtnExport = new SimpleButton();
            BtnLoad = new SimpleButton();
            BtnPrint = new SimpleButton();
            LkpItem = new GridLookUpEdit();
            gridView1 = new GridView();
            LkpStore = new GridLookUpEdit();
            gridView21 = new GridView();
            LkpCatItem = new GridLookUpEdit();
            gridLookUpEdit1View = new GridView();
            TxtDateTo = new DateEdit();
            TxtDateFrom = new DateEdit();
            layoutControlGroup2 = new LayoutControlGroup();
            layoutControlGroup3 = new LayoutControlGroup();
            layoutControlItem12 = new LayoutControlItem();
            layoutControlItem3 = new LayoutControlItem();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem1 = new LayoutControlItem();
            Gc = new GridControl();
            Gv = new GridView();
            Root = new LayoutControlGroup();
            layoutControlItem15 = new LayoutControlItem();
            layoutControlItem7 = new LayoutControlItem();
            ((ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((ISupportInitialize)PnlTop).BeginInit();
            PnlTop.SuspendLayout();
            ((ISupportInitialize)layoutControl2).BeginInit();
            layoutControl2.SuspendLayout();
            ((ISupportInitialize)LkpItem.Properties).BeginInit();
            ((ISupportInitialize)gridView1).BeginInit();
            ((ISupportInitialize)LkpStore.Properties).BeginInit();
            ((ISupportInitialize)gridView21).BeginInit();
            ((ISupportInitialize)LkpCatItem.Properties).BeginInit();
            ((ISupportInitialize)gridLookUpEdit1View).BeginInit();
            ((ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)layoutControlGroup2).BeginInit();
            ((ISupportInitialize)layoutControlGroup3).BeginInit();
            ((ISupportInitialize)layoutControlItem12).BeginInit();
            ((ISupportInitialize)layoutControlItem3).BeginInit();
            ((ISupportInitialize)layoutControlItem10).BeginInit();
            ((ISupportInitialize)layoutControlItem11).BeginInit();
            ((ISupportInitialize)layoutControlItem5).BeginInit();
            ((ISupportInitialize)layoutControlItem2).BeginInit();
            ((ISupportInitialize)layoutControlItem4).BeginInit();
            ((ISupportInitialize)layoutControlItem1).BeginInit();
            ((ISupportInitialize)Gc).BeginInit();
            ((ISupportInitialize)Gv).BeginInit();
            ((ISupportInitialize)Root).BeginInit();
            ((ISupportInitialize)layoutControlItem15).BeginInit();
            ((ISupportInitialize)layoutControlItem7).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(PnlTop);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = UiStrings.Hr();
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new System.Drawing.Size(1003, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = UiStrings.Hr();
            // 
            // PnlTop
            // 
            PnlTop.Controls.Add(layoutControl2);
            PnlTop.Location = new System.Drawing.Point(6, 6);
            PnlTop.Name = UiStrings.ctZ();
            PnlTop.Size = new System.Drawing.Size(991, 130);
            PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            layoutControl2.Controls.Add(BtnExport);
            layoutControl2.Controls.Add(BtnLoad);
            layoutControl2.Controls.Add(BtnPrint);
            layoutControl2.Controls.Add(LkpItem);
            layoutControl2.Controls.Add(LkpStore);
            layoutControl2.Controls.Add(LkpCatItem);
            layoutControl2.Controls.Add(TxtDateTo);
            layoutControl2.Controls.Add(TxtDateFrom);
            layoutControl2.Dock = DockStyle.Fill;
            layoutControl2.Location = new System.Drawing.Point(2, 2);
            layoutControl2.Name = UiStrings.ctz();
            layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl2.Root = layoutControlGroup2;
            layoutControl2.Size = new System.Drawing.Size(987, 126);
            layoutControl2.TabIndex = 0;
            layoutControl2.Text = UiStrings.ctz();
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new System.Drawing.Point(15, 81);
            BtnExport.Name = UiStrings.cUA();
            BtnExport.Size = new System.Drawing.Size(282, 30);
            BtnExport.StyleController = layoutControl2;
            BtnExport.TabIndex = 26;
            BtnExport.Text = UiStrings.aLy();
            BtnExport.Click += ExportData;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new System.Drawing.Point(646, 81);
            BtnLoad.Name = UiStrings.cUa();
            BtnLoad.Size = new System.Drawing.Size(326, 30);
            BtnLoad.StyleController = layoutControl2;
            BtnLoad.TabIndex = 7;
            BtnLoad.Text = UiStrings.cUB();
            BtnLoad.Click += BtnLoad_Click;
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new System.Drawing.Point(303, 81);
            BtnPrint.Name = UiStrings.cUb();
            BtnPrint.Size = new System.Drawing.Size(337, 30);
            BtnPrint.StyleController = layoutControl2;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = UiStrings.ajY();
            BtnPrint.Click += SendPrint;
            // 
            // LkpItem
            // 
            LkpItem.Location = new System.Drawing.Point(456, 37);
            LkpItem.Name = UiStrings.cuM();
            LkpItem.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            LkpItem.Properties.Appearance.Options.UseFont = true;
            LkpItem.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpItem.Properties.NullText = UiStrings.EmptyValueText();
            LkpItem.Properties.PopupView = gridView1;
            LkpItem.Size = new System.Drawing.Size(146, 38);
            LkpItem.StyleController = layoutControl2;
            LkpItem.TabIndex = 6;
            // 
            // gridView1
            // 
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView1.Name = UiStrings.cum();
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = false;
            // 
            // LkpStore
            // 
            LkpStore.Location = new System.Drawing.Point(15, 37);
            LkpStore.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            LkpStore.Name = UiStrings.cUC();
            LkpStore.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            LkpStore.Properties.Appearance.Options.UseFont = true;
            LkpStore.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpStore.Properties.NullText = UiStrings.EmptyValueText();
            LkpStore.Properties.PopupView = gridView21;
            LkpStore.Size = new System.Drawing.Size(163, 38);
            LkpStore.StyleController = layoutControl2;
            LkpStore.TabIndex = 18;
            // 
            // gridView21
            // 
            gridView21.DetailHeight = 377;
            gridView21.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView21.Name = UiStrings.cUc();
            gridView21.OptionsEditForm.PopupEditFormWidth = 933;
            gridView21.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView21.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCatItem
            // 
            LkpCatItem.EditValue = 0m;
            LkpCatItem.Location = new System.Drawing.Point(242, 36);
            LkpCatItem.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            LkpCatItem.Name = UiStrings.cUD();
            LkpCatItem.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            LkpCatItem.Properties.Appearance.Options.UseFont = true;
            LkpCatItem.Properties.Appearance.Options.UseTextOptions = true;
            LkpCatItem.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            LkpCatItem.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            LkpCatItem.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCatItem.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Buffered;
            LkpCatItem.Properties.NullText = UiStrings.EmptyValueText();
            LkpCatItem.Properties.PopupView = gridLookUpEdit1View;
            LkpCatItem.Size = new System.Drawing.Size(146, 38);
            LkpCatItem.StyleController = layoutControl2;
            LkpCatItem.TabIndex = 7;
            // 
            // gridLookUpEdit1View
            // 
            gridLookUpEdit1View.DetailHeight = 377;
            gridLookUpEdit1View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = UiStrings.cUd();
            gridLookUpEdit1View.OptionsEditForm.PopupEditFormWidth = 933;
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new System.Drawing.Point(646, 37);
            TxtDateTo.Name = UiStrings.cnt();
            TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Size = new System.Drawing.Size(117, 38);
            TxtDateTo.StyleController = layoutControl2;
            TxtDateTo.TabIndex = 2;
            // 
            // TxtDateFrom
            // 
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new System.Drawing.Point(835, 37);
            TxtDateFrom.Name = UiStrings.cnR();
            TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Size = new System.Drawing.Size(71, 38);
            TxtDateFrom.StyleController = layoutControl2;
            TxtDateFrom.TabIndex = 0;
            // 
            // layoutControlGroup2
            // 
            layoutControlGroup2.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutControlGroup2.GroupBordersVisible = false;
            layoutControlGroup2.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup3 });
            layoutControlGroup2.Name = UiStrings.hb();
            layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup2.Size = new System.Drawing.Size(987, 126);
            layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            layoutControlGroup3.AppearanceGroup.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup3.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup3.GroupStyle = GroupStyle.Title;
            layoutControlGroup3.Items.AddRange(new BaseLayoutItem[] { layoutControlItem12, layoutControlItem3, layoutControlItem10, layoutControlItem11, layoutControlItem5, layoutControlItem2, layoutControlItem4, layoutControlItem1 });
            layoutControlGroup3.Location = new System.Drawing.Point(0, 0);
            layoutControlGroup3.Name = UiStrings.jH();
            layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 2, 2, 2);
            layoutControlGroup3.Size = new System.Drawing.Size(975, 114);
            layoutControlGroup3.Text = UiStrings.cUE();
            // 
            // layoutControlItem12
            // 
            layoutControlItem12.Control = BtnLoad;
            layoutControlItem12.Location = new System.Drawing.Point(631, 44);
            layoutControlItem12.Name = UiStrings.hg();
            layoutControlItem12.Size = new System.Drawing.Size(332, 36);
            layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.Control = LkpStore;
            layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem3.CustomizationFormText = UiStrings.XK();
            layoutControlItem3.Location = new System.Drawing.Point(0, 0);
            layoutControlItem3.Name = UiStrings.hf();
            layoutControlItem3.Size = new System.Drawing.Size(228, 44);
            layoutControlItem3.Text = UiStrings.XK();
            // 
            // layoutControlItem10
            // 
            layoutControlItem10.Control = LkpCatItem;
            layoutControlItem10.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem10.CustomizationFormText = UiStrings.cUe();
            layoutControlItem10.Location = new System.Drawing.Point(228, 0);
            layoutControlItem10.Name = UiStrings.hD();
            layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItem10.Size = new System.Drawing.Size(213, 44);
            layoutControlItem10.Text = UiStrings.aXP();
            // 
            // layoutControlItem11
            // 
            layoutControlItem11.Control = LkpItem;
            layoutControlItem11.Location = new System.Drawing.Point(441, 0);
            layoutControlItem11.Name = UiStrings.he();
            layoutControlItem11.Size = new System.Drawing.Size(190, 44);
            layoutControlItem11.Text = UiStrings.aDq();
            layoutControlItem11.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem11.TextToControlDistance = 5;
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = TxtDateFrom;
            layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem5.CustomizationFormText = UiStrings.cUF();
            layoutControlItem5.Location = new System.Drawing.Point(820, 0);
            layoutControlItem5.Name = UiStrings.hc();
            layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem5.Size = new System.Drawing.Size(143, 44);
            layoutControlItem5.Text = UiStrings.cUF();
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = TxtDateTo;
            layoutControlItem2.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem2.CustomizationFormText = UiStrings.cUf();
            layoutControlItem2.Location = new System.Drawing.Point(631, 0);
            layoutControlItem2.Name = UiStrings.hE();
            layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem2.Size = new System.Drawing.Size(189, 44);
            layoutControlItem2.Text = UiStrings.cUf();
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.Control = BtnExport;
            layoutControlItem4.Location = new System.Drawing.Point(0, 44);
            layoutControlItem4.Name = UiStrings.he();
            layoutControlItem4.Size = new System.Drawing.Size(288, 36);
            layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = BtnPrint;
            layoutControlItem1.Location = new System.Drawing.Point(288, 44);
            layoutControlItem1.Name = UiStrings.hC();
            layoutControlItem1.Size = new System.Drawing.Size(343, 36);
            layoutControlItem1.TextVisible = false;
            // 
            // Gc
            // 
            Gc.Location = new System.Drawing.Point(18, 154);
            Gc.MainView = Gv;
            Gc.Name = UiStrings.cUG();
            Gc.Size = new System.Drawing.Size(967, 581);
            Gc.TabIndex = 2;
            Gc.ViewCollection.AddRange(new BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = UiStrings.cUg();
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlItem15, layoutControlItem7 });
            Root.Name = UiStrings.hb();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlItem15
            // 
            layoutControlItem15.Control = PnlTop;
            layoutControlItem15.Location = new System.Drawing.Point(0, 0);
            layoutControlItem15.Name = UiStrings.cUH();
            layoutControlItem15.Size = new System.Drawing.Size(997, 136);
            layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new System.Drawing.Point(0, 136);
            layoutControlItem7.Name = UiStrings.hg();
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new System.Drawing.Size(997, 611);
            layoutControlItem7.TextVisible = false;
            // 
            // RptInventoryStockTransaction
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1003, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = UiStrings.aIB();
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = UiStrings.aIb();
            Load += RptInventoryStockTransaction_Load;
            ((ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)PnlTop).EndInit();
            PnlTop.ResumeLayout(false);
            ((ISupportInitialize)layoutControl2).EndInit();
            layoutControl2.ResumeLayout(false);
            ((ISupportInitialize)LkpItem.Properties).EndInit();
            ((ISupportInitialize)gridView1).EndInit();
            ((ISupportInitialize)LkpStore.Properties).EndInit();
            ((ISupportInitialize)gridView21).EndInit();
            ((ISupportInitialize)LkpCatItem.Properties).EndInit();
            ((ISupportInitialize)gridLookUpEdit1View).EndInit();
            ((ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((ISupportInitialize)layoutControlGroup2).EndInit();
            ((ISupportInitialize)layoutControlGroup3).EndInit();
            ((ISupportInitialize)layoutControlItem12).EndInit();
            ((ISupportInitialize)layoutControlItem3).EndInit();
            ((ISupportInitialize)layoutControlItem10).EndInit();
            ((ISupportInitialize)layoutControlItem11).EndInit();
            ((ISupportInitialize)layoutControlItem5).EndInit();
            ((ISupportInitialize)layoutControlItem2).EndInit();
            ((ISupportInitialize)layoutControlItem4).EndInit();
            ((ISupportInitialize)layoutControlItem1).EndInit();
            ((ISupportInitialize)Gc).EndInit();
            ((ISupportInitialize)Gv).EndInit();
            ((ISupportInitialize)Root).EndInit();
            ((ISupportInitialize)layoutControlItem15).EndInit();
            ((ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Carries the two lookup tables from the background query back to the UI thread in a
        /// single result.
        /// </summary>
        private sealed class LookupData
        {
            public DataTable Items { get; set; }
            public DataTable Stores { get; set; }
        }
    }
}
