/*
 * Shows one of five inventory analyses in a read-only grid, picked from a mode list and narrowed
 * by store, category, item, date range, a minimum-days value and a row count. On load, the lookups
 * and the mode list are filled from cached tables. The load button reads the filters on the UI
 * thread, runs the chosen repository query on a worker thread, then binds the returned table. Each
 * bind repopulates the columns from the new table, so captions, number formats, footer sums,
 * forced hiding and cost-permission hiding are reapplied after it. SetBusy brackets every load,
 * and print and export pass the bound grid to shared application helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Inventory
{
    /// <summary>
    /// v1.1 - Analytical Inventory Insights:
    /// يعرض 5 أنماط تحليلية للمخزون: الحركة البطيئة، الأكثر مبيعاً، الأعلى ربحاً، حدود المخزون، وتقييم المخزون.
    /// تم نقل كافة استعلامات الـ SQL إلى OpsInventoryReports لفصل الـ Business Logic عن الـ UI.
    /// تم دمج أعمدة الكميات مع الأسعار والتكاليف والربح تلقائياً ضمن نفس الشاشة عند كل تحميل أو تغيير نمط.
    /// </summary>
    public class RptInventoryInsights : XtraForm
    {
        // v1.1.0 Smart UI Cleanup - columns to hide explicitly
        private static readonly string[] ForceHideIds = new[] {
            Localization2.UiStrings.UnitIdField(), Localization2.UiStrings.bot(), Localization2.UiStrings.boR(), Localization2.UiStrings.Bze(), Localization2.UiStrings.hW(),
            Localization2.UiStrings.ey(), Localization2.UiStrings.tt(), Localization2.UiStrings.mG(), Localization2.UiStrings.adF(), Localization2.UiStrings.bAb()
        };

        /// <summary>
        /// Holds the item lookup table and the category table; both are filled in the Load handler
        /// before the item and category lookups are bound to them.
        /// </summary>
        private Item xItem = new Item();
        /// <summary>
        /// Holds the store lookup table, taken from the lookup cache in the Load handler.
        /// </summary>
        private Stores xStores = new Stores();
        /// <summary>
        /// Token source of the most recent load; a new load cancels it before replacing it, so an
        /// older worker that has not yet started ends with OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay shown over the grid during a load; the finally block of LoadReportAsync closes
        /// it and sets it back to null.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;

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
        private DateEdit DtFrom;
        private DateEdit DtTo;
        private ComboBoxEdit CmbMode;
        private SpinEdit SpnTopN;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem8;
        private SpinEdit SpnMinDays;
        private LayoutControlItem layoutControlItem9;
        private SimpleButton BtnExport;
        private LayoutControlItem layoutControlItem2;

        /// <summary>
        /// Builds the designer controls first, because InitGrid reads Gc.MainView, which
        /// InitializeComponent assigns.
        /// </summary>
        public RptInventoryInsights()
        {
            InitializeComponent();
            InitGrid();
        }

        #region Event handlers
        /// <summary>
        /// Fills every filter from cached lookup tables, lists the five modes, sets the default
        /// numbers and then enables the inputs.
        /// </summary>
        private void RptInventoryInsights_Load(object sender, EventArgs e)
        {
            // The shared date guard sets the starting From/To range.
            MelroliaReportDateGuard.ApplyDefaultRange(DtFrom, DtTo);
            xItem.Dt_Categories = MelroliaLookupCacheService.GetItemCategories(forceReload: false);
            xItem.Data_Get_LkpItems();
            // The item lookup shows the item code and stores the unit id, which LoadReportAsync
            // later reads as the item-unit filter.
            InitializeLkp(LkpItem, xItem.Dt_Get_LkpItem, Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.UnitIdField());

            xStores.Dt_Get_Lkp = MelroliaLookupCacheService.GetStores(forceReload: false);
            // Only the store lookup passes a default column, so only it can get a preselected row
            // from InitializeLkp.
            InitializeLkp(LkpStore, xStores.Dt_Get_Lkp, Localization2.UiStrings.Xo(), Localization2.UiStrings.hW(), Localization2.UiStrings.ByJ());
            InitializeLkp(LkpCatItem, xItem.Dt_Categories, Localization2.UiStrings.mf(), Localization2.UiStrings.Bze());

            CmbMode.Properties.Items.Clear();
            // The order and text of these entries matter: LoadReportAsync picks its query and
            // SetBusy picks which spin editor to enable by comparing against these same strings.
            CmbMode.Properties.Items.AddRange(new object[] {
                Localization2.UiStrings.cUI(),
                Localization2.UiStrings.bue(),
                Localization2.UiStrings.cUi(),
                Localization2.UiStrings.cUJ(),
                Localization2.UiStrings.cUj()
            });
            // Selecting index 0 makes the first mode current, which SetBusy treats as the mode
            // that uses the minimum-days editor.
            CmbMode.SelectedIndex = 0;

            // These defaults replace the zero values set in the designer: 60 for the minimum days
            // and 50 for the row count.
            SpnMinDays.EditValue = 60m;
            SpnTopN.EditValue = 50m;
            // Runs last, after the mode is selected, so the spin editors are enabled for the first
            // mode.
            SetBusy(true);
        }

        /// <summary>
        /// An async void handler has no caller to receive its exceptions, so anything that escapes
        /// LoadReportAsync is reported through the UI guard here.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Localization2.UiStrings.lHs(), Localization2.UiStrings.aID(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the filters, runs the query for the current mode off the UI thread, then binds and
        /// formats the result; the overlay and disabled controls stay in place until the finally
        /// block.
        /// </summary>
        private async Task LoadReportAsync()
        {
            // Cancelling the previous source before creating a new one means at most one token is
            // live for a pending load.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // These casts succeed only when the lookup holds a boxed int; no selection, or a value
            // of any other type, gives null.
            var storeId = LkpStore.EditValue as int?;
            var categoryId = LkpCatItem.EditValue as int?;
            var itemUnitId = LkpItem.EditValue as int?;
            // Date drops the time part, so both bounds are whole days.
            var d1 = DtFrom.DateTime.Date;
            var d2 = DtTo.DateTime.Date;

            // Disables every input before the overlay appears, so the filters cannot change while
            // the query runs.
            SetBusy(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                var repo = new OpsInventoryReports();
                DataTable dt = null;

                // A null EditValue becomes EmptyValueText so ToString cannot throw; a string that
                // matches none of the first four modes falls through to the last branch.
                var mode = (CmbMode.EditValue ?? Localization2.UiStrings.EmptyValueText()).ToString();
                // Convert.ToInt32 rounds the decimal spin value to the nearest whole number, with
                // halves going to the even number.
                var minDays = Convert.ToInt32(SpnMinDays.Value);
                // The count editor limits the two ranked modes; zero or less keeps every row.
                var topN = Convert.ToInt32(SpnTopN.Value);

                // The lambda uses only the locals captured above and does not touch any control,
                // because WinForms controls may only be used on the UI thread.
                dt = await Task.Run(() =>
                {
                    // Stops here if a newer load cancelled this token after the worker was
                    // scheduled.
                    ct.ThrowIfCancellationRequested();

                    if (mode == Localization2.UiStrings.cUI())
                    {
                        // The first mode uses only the To date and the minimum days, and ignores
                        // the From date and the item filter; the two trailing zero values are
                        // passed as fixed arguments.
                        return repo.GetSlowMovingItems(d2, minDays, storeId, categoryId, 0m, 0m);
                    }
                    if (mode == Localization2.UiStrings.bue())
                    {
                        // The ranked modes are cut to the row count after the query; with 50 and a
                        // 120-row result, TakeTop keeps rows 1 to 50.
                        return TakeTop(repo.GetTopSellingItems(d1, d2, storeId, categoryId, itemUnitId), topN);
                    }
                    if (mode == Localization2.UiStrings.cUi())
                    {
                        return TakeTop(repo.GetMostProfitableItems(d1, d2, storeId, categoryId, itemUnitId), topN);
                    }
                    if (mode == Localization2.UiStrings.cUJ())
                    {
                        // The fourth mode ignores dates and is filtered by store, category and
                        // item.
                        return repo.GetItemThresholds(storeId, categoryId, itemUnitId);
                    }
                    // Any other mode string reaches this summary across stores, which takes no
                    // store or date filter.
                    return repo.GetItemThresholdsSummaryAcrossStores(categoryId, itemUnitId);
                }, ct);

                // After the await, execution is back on the UI thread, so the grid can be updated
                // here.
                var view = (GridView)Gc.MainView;
                // Binding and column formatting run inside one data-update block, so the view
                // refreshes once at EndDataUpdate instead of after each change.
                view.BeginDataUpdate();
                Gc.DataSource = dt;
                FormatColumns(view);
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.cuH(), 100);
                view.EndDataUpdate();
            }
            catch (OperationCanceledException) { /* ignore */ }
            catch (Exception ex)
            {
                // Other failures are logged under the reporting category and then shown to the
                // user in a message box.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, Localization2.UiStrings.lHT(), Localization2.UiStrings.aID(), null, Localization2.UiStrings.lHt(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(Localization2.UiStrings.lHU(), Localization2.UiStrings.lHu(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Closing the overlay and re-enabling the inputs happen on success, cancellation
                // and error alike.
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetBusy(true);
            }
        }

        /// <summary>
        /// Keeps the first <paramref name="count"/> rows of a ranked result; zero or less keeps them all.
        /// </summary>
        private static DataTable TakeTop(DataTable dt, int count)
        {
            // Removes rows from the end until count rows remain; a null table, a count of zero or
            // less, or a table already at or below count is returned unchanged.
            while (count > 0 && dt != null && dt.Rows.Count > count)
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            return dt;
        }
        #endregion

        #region Grid setup
        /// <summary>
        /// Sets up the main view once: read-only, footer and auto-filter row shown, headers bold
        /// and centered, and a serial-number column in front.
        /// </summary>
        private void InitGrid()
        {
            var gv = Gc.MainView as GridView;
            // If the main view is not a GridView, no setup is applied.
            if (gv == null)
            {
                return;
            }

            gv.BeginUpdate();
            gv.Columns.Clear();
            // Both ReadOnly and Editable are set, so cells can be neither edited nor opened in an
            // editor.
            gv.OptionsBehavior.ReadOnly = true;
            gv.OptionsBehavior.Editable = false;
            gv.OptionsView.ShowGroupPanel = false;
            // With auto width off, columns keep their best-fit widths and the grid scrolls
            // horizontally instead of squeezing them.
            gv.OptionsView.ColumnAutoWidth = false;
            gv.OptionsView.ShowFooter = true;
            gv.OptionsView.ShowAutoFilterRow = true;

            //---------------------
            // Center Aligning
            //---------------------
            gv.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            gv.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            //---------------------
            // Header style
            //---------------------
            gv.Appearance.HeaderPanel.Font = new Font(gv.Appearance.HeaderPanel.Font, FontStyle.Bold);

            //---------------------
            // Serial Column
            //---------------------
            var cIdx = gv.Columns.AddVisible(Localization2.UiStrings.NW(), Localization2.UiStrings.NoHeader());
            cIdx.UnboundType = UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            // The handler matches the serial column by field name, so it still fills the column
            // that FormatColumns re-adds after each repopulate; it is attached once, in the
            // constructor.
            gv.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column != null && e.Column.FieldName == Localization2.UiStrings.NW() && e.IsGetData)
                {
                    // Numbers follow the data-source row index, not the on-screen order: the third
                    // table row always shows 3, even after sorting or filtering.
                    e.Value = e.ListSourceRowIndex + 1;
                }
            };
            gv.EndUpdate();
        }

        // v1.0.9 Upgrade: Functional Localization Engine
        private void FormatColumns(GridView gv)
        {
            // PopulateColumns rebuilds the columns from the bound table and drops the serial
            // column, which is why it is added again just below.
            gv.PopulateColumns();

            var cIdx = gv.Columns.AddVisible(Localization2.UiStrings.NW(), Localization2.UiStrings.NoHeader());
            cIdx.UnboundType = UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;

            // 1. إضافة التراجم اليدوية كنقطة بداية (لتسريع النتائج الأولية)
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {Localization2.UiStrings.Xo(), Localization2.UiStrings.XK()}, {Localization2.UiStrings.mf(), Localization2.UiStrings.aXP()}, {Localization2.UiStrings.My(), Localization2.UiStrings.aA()},
                {Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.aDq()}, {Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.XJ()}, {Localization2.UiStrings.MZ(), Localization2.UiStrings.Lr()},
                {Localization2.UiStrings.cUK(), Localization2.UiStrings.Xj()}, {Localization2.UiStrings.aXZ(), Localization2.UiStrings.cUk()}, {Localization2.UiStrings.aXz(), Localization2.UiStrings.cUL()},
                {Localization2.UiStrings.axA(), Localization2.UiStrings.cUl()}, {Localization2.UiStrings.axa(), Localization2.UiStrings.cUM()}, {Localization2.UiStrings.axB(), Localization2.UiStrings.cUm()},
                {Localization2.UiStrings.ctV(), Localization2.UiStrings.cUN()}, {Localization2.UiStrings.ctW(), Localization2.UiStrings.ctw()}, {Localization2.UiStrings.cUn(), Localization2.UiStrings.cUO()},
                {Localization2.UiStrings.cUo(), Localization2.UiStrings.cUP()}, {Localization2.UiStrings.cUp(), Localization2.UiStrings.cUQ()}, {Localization2.UiStrings.cUq(), Localization2.UiStrings.cUR()},
                {Localization2.UiStrings.cUr(), Localization2.UiStrings.cUS()}, {Localization2.UiStrings.cUs(), Localization2.UiStrings.cUT()}, {Localization2.UiStrings.IF(), Localization2.UiStrings.cUt()},
                {Localization2.UiStrings.BWN(), Localization2.UiStrings.cUU()}, {Localization2.UiStrings.cUu(), Localization2.UiStrings.cUV()}, {Localization2.UiStrings.cUv(), Localization2.UiStrings.cUW()},
                {Localization2.UiStrings.cUw(), Localization2.UiStrings.cUX()}, {Localization2.UiStrings.cUx(), Localization2.UiStrings.cUY()}, {Localization2.UiStrings.ne(), Localization2.UiStrings.ctX()},
                {Localization2.UiStrings.cJq(), Localization2.UiStrings.cUy()}, {Localization2.UiStrings.cJR(), Localization2.UiStrings.cUZ()}, {Localization2.UiStrings.cJr(), Localization2.UiStrings.cUz()},
                {Localization2.UiStrings.Bzd(), Localization2.UiStrings.bUC()}, {Localization2.UiStrings.cuA(), Localization2.UiStrings.cua()}, {Localization2.UiStrings.cuB(), Localization2.UiStrings.cub()},
                {Localization2.UiStrings.cuC(), Localization2.UiStrings.cuc()}, {Localization2.UiStrings.cuD(), Localization2.UiStrings.cud()}, {Localization2.UiStrings.cuE(), Localization2.UiStrings.cue()},
                {Localization2.UiStrings.cuF(), Localization2.UiStrings.cuf()}, {Localization2.UiStrings.cuG(), Localization2.UiStrings.cug()}
            };

            // For each column: apply its caption from the map, then a numeric format and right
            // alignment when it is listed as money or quantity.
            foreach (GridColumn col in gv.Columns)
            {
                if (map.TryGetValue(col.FieldName, out string title))
                {
                    col.Caption = title;
                }

                string[] moneyCols = new[] {
                    Localization2.UiStrings.aXZ(), Localization2.UiStrings.aXz(), Localization2.UiStrings.axA(), Localization2.UiStrings.axa(), Localization2.UiStrings.axB(),
                    Localization2.UiStrings.ctV(), Localization2.UiStrings.ctW(), Localization2.UiStrings.cUn(), Localization2.UiStrings.cUo(), Localization2.UiStrings.cUp(),
                    Localization2.UiStrings.cUq(), Localization2.UiStrings.cUs(), Localization2.UiStrings.IF(), Localization2.UiStrings.BWN(), Localization2.UiStrings.cUx() };
                string[] qtyCols = new[] {
                    Localization2.UiStrings.cUK(), Localization2.UiStrings.cUr(), Localization2.UiStrings.cUw(), Localization2.UiStrings.cJq(), Localization2.UiStrings.cJR(),
                    Localization2.UiStrings.cJr(), Localization2.UiStrings.cuB(), Localization2.UiStrings.cuC(), Localization2.UiStrings.cuD(), Localization2.UiStrings.cuE(),
                    Localization2.UiStrings.cuF(), Localization2.UiStrings.cuG() };

                bool isMoney = moneyCols.Contains(col.FieldName, StringComparer.OrdinalIgnoreCase);
                bool isQty = qtyCols.Contains(col.FieldName, StringComparer.OrdinalIgnoreCase);

                // Money takes precedence: a field in both lists gets the shared money format,
                // otherwise the quantity format is used.
                if (isMoney || isQty)
                {
                    col.DisplayFormat.FormatType = FormatType.Numeric;
                    col.DisplayFormat.FormatString = isMoney ? MelroliaMoneyPrint.BaseColumnFormat : Localization2.UiStrings.bEG();
                    col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }

                // This one field is centered even though the row appearance already centers text.
                if (string.Equals(col.FieldName, Localization2.UiStrings.cuA(), StringComparison.OrdinalIgnoreCase))
                {
                    col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
                }
            }

            // Footers are requested for every field that any mode can return; AddFooters skips
            // fields missing from the current table.
            AddFooters(Localization2.UiStrings.cUK(), gv);
            AddFooters(Localization2.UiStrings.ctV(), gv);
            AddFooters(Localization2.UiStrings.ctW(), gv);
            AddFooters(Localization2.UiStrings.cUr(), gv);
            AddFooters(Localization2.UiStrings.cUs(), gv);
            AddFooters(Localization2.UiStrings.IF(), gv);
            AddFooters(Localization2.UiStrings.BWN(), gv);
            AddFooters(Localization2.UiStrings.cUn(), gv);
            AddFooters(Localization2.UiStrings.cUo(), gv);
            AddFooters(Localization2.UiStrings.cUp(), gv);
            AddFooters(Localization2.UiStrings.cUq(), gv);
            AddFooters(Localization2.UiStrings.cJq(), gv);
            AddFooters(Localization2.UiStrings.cJR(), gv);
            AddFooters(Localization2.UiStrings.cJr(), gv);
            AddFooters(Localization2.UiStrings.cuB(), gv);
            AddFooters(Localization2.UiStrings.cuC(), gv);
            AddFooters(Localization2.UiStrings.cuD(), gv);
            AddFooters(Localization2.UiStrings.cuE(), gv);
            AddFooters(Localization2.UiStrings.cuF(), gv);
            AddFooters(Localization2.UiStrings.cuG(), gv);

            // Forced hiding runs before the permission check, and best fit runs last, so widths
            // are measured with the final set of visible columns.
            ForceHideColumns(gv);
            // v1.5.6: the Cost/Profit column stays visible only for users cleared to see it;
            // every other user sees priceless quantities.
            ApplyCostPrivacy(gv);

            MelroliaUiPerformanceHelper.SafeBestFitColumns(gv, Localization2.UiStrings.cuH(), 100);
        }

        /// <summary>
        /// Reads the screen's two cost permissions and hides the cost-bearing columns: three need
        /// the read permission, and the fourth needs both read and manage.
        /// </summary>
        private static void ApplyCostPrivacy(GridView gv)
        {
            bool canReadCost;
            bool canManageCost;
            MelroliaReportCostGuard.ReadScreenPermission(Localization2.UiStrings.aID(), Localization2.UiStrings.aID(), out canReadCost, out canManageCost);

            HideCostColumn(gv.Columns[Localization2.UiStrings.IF()], canReadCost);
            HideCostColumn(gv.Columns[Localization2.UiStrings.aXZ()], canReadCost);
            HideCostColumn(gv.Columns[Localization2.UiStrings.ctV()], canReadCost);
            HideCostColumn(gv.Columns[Localization2.UiStrings.BWN()], canReadCost && canManageCost);
        }

        /// <summary>
        /// Hides the column only when it exists and the flag is false; removing it from the
        /// customization form also stops the user from showing it again.
        /// </summary>
        private static void HideCostColumn(DevExpress.XtraGrid.Columns.GridColumn column, bool canReadCost)
        {
            if (column == null || canReadCost)
            {
                return;
            }

            column.Visible = false;
            column.OptionsColumn.ShowInCustomizationForm = false;
        }

        /// <summary>
        /// Hides the listed ids and any field ending in either of the two suffixes; unlike the cost
        /// columns, these stay in the customization form.
        /// </summary>
        private void ForceHideColumns(GridView gv)
        {
            foreach (GridColumn col in gv.Columns)
            {
                if (ForceHideIds.Contains(col.FieldName, StringComparer.OrdinalIgnoreCase) ||
                    col.FieldName.EndsWith(Localization2.UiStrings.bWi(), StringComparison.OrdinalIgnoreCase) ||
                    col.FieldName.EndsWith(Localization2.UiStrings.Cww(), StringComparison.OrdinalIgnoreCase))
                {
                    col.Visible = false;
                }
            }
        }

        /// <summary>
        /// Replaces any existing summary with a single sum, so repeated loads do not stack footers;
        /// every footer uses the money summary format, quantity columns included.
        /// </summary>
        private void AddFooters(string fieldName, GridView gv)
        {
            GridColumn col = gv.Columns[fieldName];
            if (col != null)
            {
                col.Summary.Clear();
                col.Summary.Add(new GridColumnSummaryItem { SummaryType = SummaryItemType.Sum, FieldName = fieldName, DisplayFormat = MelroliaMoneyPrint.SummaryFormat(null) });
            }
        }
        #endregion

        #region Lookups
        /// <summary>
        /// Binds a lookup to its table, optionally preselects a default row, and rebuilds the popup
        /// columns with captions and hidden id columns.
        /// </summary>
        public void InitializeLkp(GridLookUpEdit lkp, DataTable dataSource, string displayMember, string valueMember, string defaultColumn = null)
        {
            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            // Null input is allowed, so clearing the lookup is possible; with nothing selected it
            // shows NullText.
            lkp.Properties.AllowNullInput = DefaultBoolean.True;
            lkp.Properties.TextEditStyle = TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            // A default is applied only when defaultColumn is given and exists in the table; the
            // first row whose value is not RP() and whose default column converts to true is
            // selected.
            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
            {
                foreach (DataRow row in dataSource.Rows)
                {
                    // Convert.ToBoolean needs a value it can convert; the loop stops at the first
                    // match, so later rows marked as default are ignored.
                    if (row[valueMember].ToString() != Localization2.UiStrings.RP() && Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        break;
                    }
                }
            }

            var view = lkp.Properties.View;
            if (view != null)
            {
                // Clearing before PopulateColumns rebuilds the popup from the bound table, so
                // repeated calls do not add duplicate columns.
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);
                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsBehavior.Editable = false;

                // v1.1.0 Smart UI Cleanup
                var lkpMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {Localization2.UiStrings.Bze(), Localization2.UiStrings.ctx()}, {Localization2.UiStrings.mf(), Localization2.UiStrings.aXP()}, {Localization2.UiStrings.ctY(), Localization2.UiStrings.aA()},
                    {Localization2.UiStrings.ByJ(), Localization2.UiStrings.bwg()}, {Localization2.UiStrings.hW(), Localization2.UiStrings.ctx()}, {Localization2.UiStrings.Xo(), Localization2.UiStrings.XK()},
                    {Localization2.UiStrings.UnitIdField(), Localization2.UiStrings.ctx()}, {Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.aDq()}, {Localization2.UiStrings.MZ(), Localization2.UiStrings.Lr()}
                };

                foreach (GridColumn col in view.Columns)
                {
                    if (lkpMap.TryGetValue(col.FieldName, out string title))
                    {
                        col.Caption = title;
                    }

                    // The field name is stripped of the separator and of pF() before the suffix
                    // test; a null field name becomes EmptyValueText.
                    var cNameArr = col.FieldName?.Replace(Localization2.UiStrings.FieldSeparator(), Localization2.UiStrings.EmptyValueText())?.Replace(Localization2.UiStrings.pF(), Localization2.UiStrings.EmptyValueText()) ?? Localization2.UiStrings.EmptyValueText();
                    if (cNameArr.Equals(Localization2.UiStrings.bWi(), StringComparison.OrdinalIgnoreCase) || cNameArr.EndsWith(Localization2.UiStrings.bWi(), StringComparison.OrdinalIgnoreCase))
                    {
                        col.Visible = false;
                    }
                }
                // The value member is always hidden in the popup, even when the caption map names
                // it.
                if (view.Columns[valueMember] != null) view.Columns[valueMember].Visible = false;

                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.cuh(), 80);
            }
        }
        #endregion

        #region Print
        /// <summary>
        /// Sends the current mode text as the report title, the raw dates and the bound grid to the
        /// shared report helper.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            string mode = CmbMode.Text;
            ClsMain.Instance.ShowGeneralReport(
                mode,
                Localization2.UiStrings.EmptyValueText(),
                DtFrom.DateTime,
                DtTo.DateTime,
                Gc,
                null,
                null,
                null,
                null,
                null,
                Name,
                this);
        }
        #endregion

        #region Export
        private void BtnExport_Click(object sender, EventArgs e)
        {
            try
            {
                var fromD = DtFrom.DateTime.Date;
                var toD = DtTo.DateTime.Date;

                // An unset date becomes today, and reversed dates are swapped, so the exported
                // range always runs from the earlier day to the later one.
                if (fromD == DateTime.MinValue) fromD = DateTime.Today;
                if (toD == DateTime.MinValue) toD = DateTime.Today;
                if (toD < fromD) { var t = fromD; fromD = toD; toD = t; }

                // A blank mode text is replaced by a fixed label, so the export always has a mode.
                string mode = string.IsNullOrWhiteSpace(CmbMode.Text) ? Localization2.UiStrings.cuI() : CmbMode.Text.Trim();

                // The date part is formatted with the invariant culture; each non-blank lookup
                // text is then added with its own prefix, and all parts are joined by one
                // separator.
                List<string> parts = new List<string> { string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization2.UiStrings.cui(), fromD, toD) };
                if (!string.IsNullOrWhiteSpace(LkpStore.Text)) parts.Add(Localization2.UiStrings.cuJ() + LkpStore.Text.Trim());
                if (!string.IsNullOrWhiteSpace(LkpCatItem.Text)) parts.Add(Localization2.UiStrings.Ln() + LkpCatItem.Text.Trim());
                if (!string.IsNullOrWhiteSpace(LkpItem.Text)) parts.Add(Localization2.UiStrings.cuj() + LkpItem.Text.Trim());

                string filterCrit = string.Join(Localization2.UiStrings.LB(), parts);

                ClsMain.Instance.ExportToExel(
                    Text,
                    Gc,
                    this,
                    mode,
                    filterCrit,
                    fromD,
                    toD,
                    Localization2.UiStrings.cuK(),
                    null,
                    null,
                    null,
                    true,
                    null,
                    null,
                    null,
                    MelroliaPrintTemplate.Analytical,
                    MelroliaExportFormats.Grid,
                    null);
            }
            catch (Exception ex)
            {
                // Export failures are logged under the reporting category and shown in an error
                // message box; the form stays open.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, Localization2.UiStrings.cuk(), Localization2.UiStrings.aID(), null, Localization2.UiStrings.cuL(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(Localization2.UiStrings.cul(),
                    Localization2.UiStrings.aLy(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        #endregion

        #region UI state helpers
        /// <summary>
        /// The flag enables or disables every input together; the first mode enables only the
        /// minimum-days editor, and every other mode enables only the row-count editor.
        /// </summary>
        private void SetBusy(bool enabled)
        {
            // Compares the mode with the first list entry using the same null fallback as
            // LoadReportAsync.
            var isNormalMode = ((CmbMode.EditValue ?? Localization2.UiStrings.EmptyValueText()).ToString() == Localization2.UiStrings.cUI());

            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;

            LkpStore.Enabled = enabled;
            LkpCatItem.Enabled = enabled;
            LkpItem.Enabled = enabled;
            DtFrom.Enabled = enabled;
            DtTo.Enabled = enabled;
            CmbMode.Enabled = enabled;

            SpnMinDays.Enabled = enabled && isNormalMode;
            SpnTopN.Enabled = enabled && !isNormalMode;
        }
        #endregion

        /// <summary>
        /// Disposes the designer container when it exists, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the right-to-left, borderless form: a top panel holding the filter editors and
        /// the load, print and export buttons, above the results grid. Load is the accept button,
        /// and the Load event is wired here.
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
            DtFrom = new DateEdit();
            DtTo = new DateEdit();
            CmbMode = new ComboBoxEdit();
            SpnTopN = new SpinEdit();
            SpnMinDays = new SpinEdit();
            layoutControlGroup2 = new LayoutControlGroup();
            layoutControlGroup3 = new LayoutControlGroup();
            layoutControlItem12 = new LayoutControlItem();
            layoutControlItem3 = new LayoutControlItem();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem6 = new LayoutControlItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem9 = new LayoutControlItem();
            layoutControlItem8 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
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
            ((ISupportInitialize)DtFrom.Properties).BeginInit();
            ((ISupportInitialize)DtFrom.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)DtTo.Properties).BeginInit();
            ((ISupportInitialize)DtTo.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)CmbMode.Properties).BeginInit();
            ((ISupportInitialize)SpnTopN.Properties).BeginInit();
            ((ISupportInitialize)SpnMinDays.Properties).BeginInit();
            ((ISupportInitialize)layoutControlGroup2).BeginInit();
            ((ISupportInitialize)layoutControlGroup3).BeginInit();
            ((ISupportInitialize)layoutControlItem12).BeginInit();
            ((ISupportInitialize)layoutControlItem3).BeginInit();
            ((ISupportInitialize)layoutControlItem10).BeginInit();
            ((ISupportInitialize)layoutControlItem11).BeginInit();
            ((ISupportInitialize)layoutControlItem5).BeginInit();
            ((ISupportInitialize)layoutControlItem6).BeginInit();
            ((ISupportInitialize)layoutControlItem4).BeginInit();
            ((ISupportInitialize)layoutControlItem9).BeginInit();
            ((ISupportInitialize)layoutControlItem8).BeginInit();
            ((ISupportInitialize)layoutControlItem2).BeginInit();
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
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = Localization2.UiStrings.Hr();
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1272, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = Localization2.UiStrings.Hr();
            //
            // PnlTop
            //
            PnlTop.Controls.Add(layoutControl2);
            PnlTop.Location = new Point(6, 6);
            PnlTop.Name = Localization2.UiStrings.ctZ();
            PnlTop.Size = new Size(1260, 130);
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
            layoutControl2.Controls.Add(DtFrom);
            layoutControl2.Controls.Add(DtTo);
            layoutControl2.Controls.Add(CmbMode);
            layoutControl2.Controls.Add(SpnTopN);
            layoutControl2.Controls.Add(SpnMinDays);
            layoutControl2.Dock = DockStyle.Fill;
            layoutControl2.Location = new Point(2, 2);
            layoutControl2.Name = Localization2.UiStrings.ctz();
            layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl2.Root = layoutControlGroup2;
            layoutControl2.Size = new Size(1256, 126);
            layoutControl2.TabIndex = 0;
            layoutControl2.Text = Localization2.UiStrings.ctz();
            //
            // BtnExport
            //
            BtnExport.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(15, 81);
            BtnExport.Name = Localization2.UiStrings.cUA();
            BtnExport.Size = new Size(423, 30);
            BtnExport.StyleController = layoutControl2;
            BtnExport.TabIndex = 24;
            BtnExport.Text = Localization2.UiStrings.aLy();
            BtnExport.Click += BtnExport_Click;
            //
            // BtnLoad
            //
            BtnLoad.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(886, 81);
            BtnLoad.Name = Localization2.UiStrings.cUa();
            BtnLoad.Size = new Size(355, 30);
            BtnLoad.StyleController = layoutControl2;
            BtnLoad.TabIndex = 7;
            BtnLoad.Text = Localization2.UiStrings.cUB();
            BtnLoad.Click += BtnLoad_Click;
            //
            // BtnPrint
            //
            BtnPrint.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(444, 81);
            BtnPrint.Name = Localization2.UiStrings.cUb();
            BtnPrint.Size = new Size(436, 30);
            BtnPrint.StyleController = layoutControl2;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = Localization2.UiStrings.ajY();
            BtnPrint.Click += BtnPrint_Click;
            //
            // LkpItem
            //
            LkpItem.Location = new Point(383, 37);
            LkpItem.Name = Localization2.UiStrings.cuM();
            LkpItem.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            LkpItem.Properties.Appearance.Options.UseFont = true;
            LkpItem.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpItem.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpItem.Properties.PopupView = gridView1;
            LkpItem.Size = new Size(104, 38);
            LkpItem.StyleController = layoutControl2;
            LkpItem.TabIndex = 6;
            //
            // gridView1
            //
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView1.Name = Localization2.UiStrings.cum();
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = false;
            //
            // LkpStore
            //
            LkpStore.Location = new Point(15, 37);
            LkpStore.Margin = new Padding(2, 3, 2, 3);
            LkpStore.Name = Localization2.UiStrings.cUC();
            LkpStore.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            LkpStore.Properties.Appearance.Options.UseFont = true;
            LkpStore.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpStore.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpStore.Properties.PopupView = gridView21;
            LkpStore.Size = new Size(99, 38);
            LkpStore.StyleController = layoutControl2;
            LkpStore.TabIndex = 18;
            //
            // gridView21
            //
            gridView21.DetailHeight = 377;
            gridView21.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView21.Name = Localization2.UiStrings.cUc();
            gridView21.OptionsEditForm.PopupEditFormWidth = 933;
            gridView21.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView21.OptionsView.ShowGroupPanel = false;
            //
            // LkpCatItem
            //
            LkpCatItem.EditValue = 0m;
            LkpCatItem.Location = new Point(178, 36);
            LkpCatItem.Margin = new Padding(4, 3, 4, 3);
            LkpCatItem.Name = Localization2.UiStrings.cUD();
            LkpCatItem.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            LkpCatItem.Properties.Appearance.Options.UseFont = true;
            LkpCatItem.Properties.Appearance.Options.UseTextOptions = true;
            LkpCatItem.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            LkpCatItem.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            LkpCatItem.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCatItem.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Buffered;
            LkpCatItem.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpCatItem.Properties.PopupView = gridLookUpEdit1View;
            LkpCatItem.Size = new Size(137, 38);
            LkpCatItem.StyleController = layoutControl2;
            LkpCatItem.TabIndex = 7;
            //
            // gridLookUpEdit1View
            //
            gridLookUpEdit1View.DetailHeight = 377;
            gridLookUpEdit1View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = Localization2.UiStrings.cUd();
            gridLookUpEdit1View.OptionsEditForm.PopupEditFormWidth = 933;
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            //
            // DtFrom
            //
            DtFrom.EditValue = null;
            DtFrom.Location = new Point(1107, 37);
            DtFrom.Name = Localization2.UiStrings.cnS();
            DtFrom.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            DtFrom.Properties.Appearance.Options.UseFont = true;
            DtFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtFrom.Size = new Size(70, 38);
            DtFrom.StyleController = layoutControl2;
            DtFrom.TabIndex = 0;
            //
            // DtTo
            //
            DtTo.EditValue = null;
            DtTo.Location = new Point(964, 37);
            DtTo.Name = Localization2.UiStrings.cnu();
            DtTo.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            DtTo.Properties.Appearance.Options.UseFont = true;
            DtTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtTo.Size = new Size(72, 38);
            DtTo.StyleController = layoutControl2;
            DtTo.TabIndex = 2;
            //
            // CmbMode
            //
            CmbMode.Location = new Point(531, 37);
            CmbMode.Name = Localization2.UiStrings.cuN();
            CmbMode.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            CmbMode.Properties.Appearance.Options.UseFont = true;
            CmbMode.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            CmbMode.Size = new Size(73, 38);
            CmbMode.StyleController = layoutControl2;
            CmbMode.TabIndex = 19;
            //
            // SpnTopN
            //
            SpnTopN.EditValue = 0m;
            SpnTopN.Location = new Point(639, 37);
            SpnTopN.Name = Localization2.UiStrings.cun();
            SpnTopN.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            SpnTopN.Properties.Appearance.Options.UseFont = true;
            SpnTopN.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            SpnTopN.Size = new Size(89, 38);
            SpnTopN.StyleController = layoutControl2;
            SpnTopN.TabIndex = 20;
            //
            // SpnMinDays
            //
            SpnMinDays.EditValue = 0m;
            SpnMinDays.Location = new Point(789, 37);
            SpnMinDays.Name = Localization2.UiStrings.cuO();
            SpnMinDays.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            SpnMinDays.Properties.Appearance.Options.UseFont = true;
            SpnMinDays.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            SpnMinDays.Size = new Size(69, 38);
            SpnMinDays.StyleController = layoutControl2;
            SpnMinDays.TabIndex = 20;
            //
            // layoutControlGroup2
            //
            layoutControlGroup2.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutControlGroup2.GroupBordersVisible = false;
            layoutControlGroup2.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup3 });
            layoutControlGroup2.Name = Localization2.UiStrings.hb();
            layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup2.Size = new Size(1256, 126);
            layoutControlGroup2.TextVisible = false;
            //
            // layoutControlGroup3
            //
            layoutControlGroup3.AppearanceGroup.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup3.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup3.GroupStyle = GroupStyle.Title;
            layoutControlGroup3.Items.AddRange(new BaseLayoutItem[] {
                layoutControlItem12, layoutControlItem3, layoutControlItem10, layoutControlItem11, layoutControlItem5, layoutControlItem6,
                layoutControlItem4, layoutControlItem9, layoutControlItem8, layoutControlItem2, layoutControlItem1 });
            layoutControlGroup3.Location = new Point(0, 0);
            layoutControlGroup3.Name = Localization2.UiStrings.jH();
            layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 2, 2, 2);
            layoutControlGroup3.Size = new Size(1244, 114);
            layoutControlGroup3.Text = Localization2.UiStrings.cUE();
            //
            // layoutControlItem12
            //
            layoutControlItem12.Control = BtnLoad;
            layoutControlItem12.Location = new Point(871, 44);
            layoutControlItem12.Name = Localization2.UiStrings.hg();
            layoutControlItem12.Size = new Size(361, 36);
            layoutControlItem12.TextVisible = false;
            //
            // layoutControlItem3
            //
            layoutControlItem3.Control = LkpStore;
            layoutControlItem3.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem3.CustomizationFormText = Localization2.UiStrings.XK();
            layoutControlItem3.Location = new Point(0, 0);
            layoutControlItem3.Name = Localization2.UiStrings.hf();
            layoutControlItem3.Size = new Size(164, 44);
            layoutControlItem3.Text = Localization2.UiStrings.XK();
            //
            // layoutControlItem10
            //
            layoutControlItem10.Control = LkpCatItem;
            layoutControlItem10.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem10.CustomizationFormText = Localization2.UiStrings.cUe();
            layoutControlItem10.Location = new Point(164, 0);
            layoutControlItem10.Name = Localization2.UiStrings.hD();
            layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItem10.Size = new Size(204, 44);
            layoutControlItem10.Text = Localization2.UiStrings.aXP();
            //
            // layoutControlItem11
            //
            layoutControlItem11.Control = LkpItem;
            layoutControlItem11.Location = new Point(368, 0);
            layoutControlItem11.Name = Localization2.UiStrings.he();
            layoutControlItem11.Size = new Size(148, 44);
            layoutControlItem11.Text = Localization2.UiStrings.aDq();
            layoutControlItem11.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem11.TextToControlDistance = 5;
            //
            // layoutControlItem5
            //
            layoutControlItem5.Control = DtFrom;
            layoutControlItem5.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem5.CustomizationFormText = Localization2.UiStrings.cUF();
            layoutControlItem5.Location = new Point(1092, 0);
            layoutControlItem5.Name = Localization2.UiStrings.hc();
            layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem5.Size = new Size(140, 44);
            layoutControlItem5.Text = Localization2.UiStrings.cUF();
            layoutControlItem5.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem5.TextToControlDistance = 16;
            //
            // layoutControlItem6
            //
            layoutControlItem6.Control = DtTo;
            layoutControlItem6.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem6.CustomizationFormText = Localization2.UiStrings.cUf();
            layoutControlItem6.Location = new Point(949, 0);
            layoutControlItem6.Name = Localization2.UiStrings.hG();
            layoutControlItem6.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem6.Size = new Size(143, 44);
            layoutControlItem6.Text = Localization2.UiStrings.cUf();
            layoutControlItem6.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem6.TextToControlDistance = 16;
            //
            // layoutControlItem4
            //
            layoutControlItem4.Control = CmbMode;
            layoutControlItem4.Location = new Point(516, 0);
            layoutControlItem4.Name = Localization2.UiStrings.cuo();
            layoutControlItem4.Size = new Size(108, 44);
            layoutControlItem4.Text = Localization2.UiStrings.bLN();
            layoutControlItem4.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem4.TextToControlDistance = 5;
            //
            // layoutControlItem9
            //
            layoutControlItem9.Control = SpnMinDays;
            layoutControlItem9.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem9.CustomizationFormText = Localization2.UiStrings.hH();
            layoutControlItem9.Location = new Point(774, 0);
            layoutControlItem9.Name = Localization2.UiStrings.hh();
            layoutControlItem9.Size = new Size(175, 44);
            layoutControlItem9.Text = Localization2.UiStrings.cuP();
            layoutControlItem9.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem9.TextToControlDistance = 16;
            //
            // layoutControlItem8
            //
            layoutControlItem8.Control = SpnTopN;
            layoutControlItem8.Location = new Point(624, 0);
            layoutControlItem8.Name = Localization2.UiStrings.hH();
            layoutControlItem8.Size = new Size(150, 44);
            layoutControlItem8.Text = Localization2.UiStrings.cup();
            layoutControlItem8.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem8.TextToControlDistance = 5;
            //
            // layoutControlItem2
            //
            layoutControlItem2.Control = BtnExport;
            layoutControlItem2.Location = new Point(0, 44);
            layoutControlItem2.Name = Localization2.UiStrings.hE();
            layoutControlItem2.Size = new Size(429, 36);
            layoutControlItem2.TextVisible = false;
            //
            // layoutControlItem1
            //
            layoutControlItem1.Control = BtnPrint;
            layoutControlItem1.Location = new Point(429, 44);
            layoutControlItem1.Name = Localization2.UiStrings.hC();
            layoutControlItem1.Size = new Size(442, 36);
            layoutControlItem1.TextVisible = false;
            //
            // Gc
            //
            Gc.Location = new Point(18, 154);
            Gc.MainView = Gv;
            Gc.Name = Localization2.UiStrings.cUG();
            Gc.Size = new Size(1236, 581);
            Gc.TabIndex = 2;
            Gc.ViewCollection.AddRange(new BaseView[] { Gv });
            //
            // Gv
            //
            Gv.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = Localization2.UiStrings.cUg();
            Gv.OptionsView.ShowGroupPanel = false;
            //
            // Root
            //
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlItem15, layoutControlItem7 });
            Root.Name = Localization2.UiStrings.hb();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new Size(1272, 753);
            //
            // layoutControlItem15
            //
            layoutControlItem15.Control = PnlTop;
            layoutControlItem15.Location = new Point(0, 0);
            layoutControlItem15.Name = Localization2.UiStrings.cUH();
            layoutControlItem15.Size = new Size(1266, 136);
            layoutControlItem15.TextVisible = false;
            //
            // layoutControlItem7
            //
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new Point(0, 136);
            layoutControlItem7.Name = Localization2.UiStrings.hg();
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new Size(1266, 611);
            layoutControlItem7.TextVisible = false;
            //
            // RptInventoryInsights
            //
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1272, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = Localization2.UiStrings.aID();
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = Localization2.UiStrings.cuQ();
            Load += RptInventoryInsights_Load;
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
            ((ISupportInitialize)DtFrom.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)DtFrom.Properties).EndInit();
            ((ISupportInitialize)DtTo.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)DtTo.Properties).EndInit();
            ((ISupportInitialize)CmbMode.Properties).EndInit();
            ((ISupportInitialize)SpnTopN.Properties).EndInit();
            ((ISupportInitialize)SpnMinDays.Properties).EndInit();
            ((ISupportInitialize)layoutControlGroup2).EndInit();
            ((ISupportInitialize)layoutControlGroup3).EndInit();
            ((ISupportInitialize)layoutControlItem12).EndInit();
            ((ISupportInitialize)layoutControlItem3).EndInit();
            ((ISupportInitialize)layoutControlItem10).EndInit();
            ((ISupportInitialize)layoutControlItem11).EndInit();
            ((ISupportInitialize)layoutControlItem5).EndInit();
            ((ISupportInitialize)layoutControlItem6).EndInit();
            ((ISupportInitialize)layoutControlItem4).EndInit();
            ((ISupportInitialize)layoutControlItem9).EndInit();
            ((ISupportInitialize)layoutControlItem8).EndInit();
            ((ISupportInitialize)layoutControlItem2).EndInit();
            ((ISupportInitialize)layoutControlItem1).EndInit();
            ((ISupportInitialize)Gc).EndInit();
            ((ISupportInitialize)Gv).EndInit();
            ((ISupportInitialize)Root).EndInit();
            ((ISupportInitialize)layoutControlItem15).EndInit();
            ((ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }
        #endregion
    }
}
