/*
 * Builds a stock-on-hand report screen from DevExpress editors and one result grid. The
 * constructor shapes the grid's fixed columns, formats, totals and cost-column permission. On Load
 * the cost-method picker is filled at once, and the store, category and item lookups are loaded
 * later in the background. BtnLoad_Click makes sure those lookups exist, reads the four filters,
 * runs OpsInventoryReports.GetStockOnHand on the thread pool behind an overlay and binds the
 * result to Gc. Print and export hand whatever Gc currently shows to ClsMain. Two fields carry
 * state across these calls: _cts for the running query and _lookupsLoadingTask for the lookup
 * load.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraSplashScreen;
using System;
using System.Drawing;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using System.Data;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.AppReports.Inventory
{

    public class RptInventoryStockOnHand : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Replaced on every load click after the previous source is cancelled, and cancelled again
        /// in OnFormClosing. The token is checked only before GetStockOnHand starts, so a query
        /// already running still completes.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the lookup load while it is running, so a second caller awaits the same task
        /// instead of starting another query. It is null when no load is running.
        /// </summary>
        private Task _lookupsLoadingTask;
        /// <summary>
        /// Set only after a load fully succeeds, so a failed load is tried again on the next call
        /// to LoadLookupsAsync.
        /// </summary>
        private bool _lookupsLoaded;
        /// <summary>
        /// Handle of the overlay shown over Gc during a query. It is null whenever no overlay is
        /// open.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;

        public RptInventoryStockOnHand()
        {
            // The grid columns are built here, before the Load event, so they already exist when
            // data is first bound.
            InitializeComponent();
            SetupStockOnHandGrid();
        }
        /// <summary>
        /// Row shape for the cost-method picker. ID holds the int value of an Item.CostMethod
        /// member.
        /// </summary>
        public class IdNameNullable
        {
            public int? ID { get; set; }
            public string Name { get; set; }
        }
        /// <summary>
        /// Carries the three lookup tables from the worker thread back to the UI thread as one
        /// result.
        /// </summary>
        private sealed class LookupCacheData
        {
            public DataTable Items { get; set; }
            public DataTable Categories { get; set; }
            public DataTable Stores { get; set; }
        }
        /// <summary>
        /// xItem and xStores keep the lookup tables after loading, and the editors are bound to
        /// those same tables.
        /// </summary>
        private Item xItem = new Item();
        private Stores xStores = new Stores();

        private void RptInventoryStockOnHand_Load(object sender, EventArgs e)
        {
            // The cost-method list is filled first, so its FIFO default exists even if the lookup
            // load fails or is still pending.
            SetupCostMethods();
            MelroliaUiPerformanceHelper.RunDelayed(this, Localization2.UiStrings.cVS(), LoadLookupsDeferred, 500, 700);
        }

        /// <summary>
        /// Has three outcomes. If the lookups are already loaded it returns at once. If a load is
        /// in flight it joins that load. Otherwise it starts a new one. For example, if the
        /// deferred load is still running when the user clicks Load, the click awaits that same
        /// task, whose showErrors value is false. Failures are caught inside LoadLookupsCoreAsync,
        /// so this await never throws for them; afterwards _lookupsLoaded simply stays false.
        /// </summary>
        private async Task LoadLookupsAsync(bool showErrors = true)
        {
            if (_lookupsLoaded)
                return;

            if (_lookupsLoadingTask != null)
            {
                // ConfigureAwait(true) resumes on the UI thread, which the callers need because
                // they touch controls next.
                await _lookupsLoadingTask.ConfigureAwait(true);
                return;
            }

            _lookupsLoadingTask = LoadLookupsCoreAsync(showErrors);
            try
            {
                await _lookupsLoadingTask.ConfigureAwait(true);
            }
            finally
            {
                // Cleared in finally, so a later call after a failure starts a fresh load rather
                // than joining a finished one.
                _lookupsLoadingTask = null;
            }
        }

        private async Task LoadLookupsCoreAsync(bool showErrors)
        {
            // The current selections are saved first because InitializeLkp rebinds each editor and
            // may set its EditValue to a default row.
            object selectedStoreId = LkpStore.EditValue;
            object selectedCategoryId = LkpCatItem.EditValue;
            object selectedItemId = LkpItem.EditValue;

            try
            {
                // Only DataTables are built on the pool thread. Every control is touched after the
                // await, back on the UI thread.
                LookupCacheData lookups = await Task.Run(() =>
                {
                    Item xItemData = new Item();
                    System.Data.DataTable categories = MelroliaLookupCacheService.GetItemCategories(false);
                    System.Data.DataTable itemsData = xItemData.Data_Get_ItemsForMovements();

                    return new LookupCacheData
                    {
                        Items = itemsData == null ? new System.Data.DataTable() : itemsData.Copy(),
                        Categories = categories ?? new System.Data.DataTable(),
                        Stores = MelroliaLookupCacheService.GetStores(false)
                    };
                }).ConfigureAwait(true);

                // Each table falls back to an empty DataTable, so the editors are always bound to
                // a non-null source.
                xItem.Dt_Get_LkpItem = lookups.Items ?? new System.Data.DataTable();
                xItem.Dt_Categories = lookups.Categories ?? new System.Data.DataTable();
                xStores.Dt_Get_Lkp = lookups.Stores ?? new System.Data.DataTable();

                InitializeLkp(LkpItem, xItem.Dt_Get_LkpItem, Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.UnitIdField());
                // Only the store lookup gets a fifth argument (a default-flag column), so it is
                // the only editor InitializeLkp may preselect.
                InitializeLkp(LkpStore, xStores.Dt_Get_Lkp, Localization2.UiStrings.Xo(), Localization2.UiStrings.hW(), Localization2.UiStrings.ByJ());
                InitializeLkp(LkpCatItem, xItem.Dt_Categories, Localization2.UiStrings.mf(), Localization2.UiStrings.Bze());

                // This runs after InitializeLkp, so a value the user had already chosen overrides
                // the store's default row.
                RestoreLookupDefault(LkpStore, selectedStoreId);
                RestoreLookupDefault(LkpCatItem, selectedCategoryId);
                RestoreLookupDefault(LkpItem, selectedItemId);
                // Reached only if fetching, binding and restoring all succeeded.
                _lookupsLoaded = true;
            }
            catch (Exception ex)
            {
                // On the deferred path (showErrors false) a failure is swallowed without logging
                // or a message. On the click path it is logged and shown.
                if (showErrors)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.lha(), Localization2.UiStrings.aIA(), null, Localization2.UiStrings.lhB(), null, null, null, MelroliaErrorSeverity.Error);
                    MessageBox.Show(Localization2.UiStrings.lhb(), Localization2.UiStrings.KKP(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// A null or DBNull previous value is skipped, so an empty earlier selection does not clear
        /// a default chosen by InitializeLkp.
        /// </summary>
        private static void RestoreLookupDefault(DevExpress.XtraEditors.GridLookUpEdit lookup, object selectedValue)
        {
            if (lookup == null || selectedValue == null || selectedValue == System.DBNull.Value)
                return;

            lookup.EditValue = selectedValue;
        }
        void SetupCostMethods()
        {
           


            // Six entries, one for each Item.CostMethod member that GetSelectedCostMethod maps.
            var methods = new List<IdNameNullable>()
            {
                 new IdNameNullable { ID = (int)Item.CostMethod.FIFO, Name = Localization2.UiStrings.ayw() },
                 new IdNameNullable { ID = (int)Item.CostMethod.First, Name = Localization2.UiStrings.cVj() },
                 new IdNameNullable { ID = (int)Item.CostMethod.Last, Name =Localization2.UiStrings.cVK() },
                 new IdNameNullable { ID = (int)Item.CostMethod.Min, Name =Localization2.UiStrings.cVk() },
                 new IdNameNullable { ID = (int)Item.CostMethod.Max, Name = Localization2.UiStrings.cVL()},
                 new IdNameNullable { ID = (int)Item.CostMethod.Average, Name =Localization2.UiStrings.cVl() }
            };
            // ربط البيانات
           LkpTypeCost.Properties.DataSource = methods;
           LkpTypeCost.Properties.DisplayMember =Localization2.UiStrings.gN();
           LkpTypeCost.Properties.ValueMember =Localization2.UiStrings.bWi();

            // إعداد النص الفارغ
           LkpTypeCost.Properties.NullText = Localization2.UiStrings.EmptyValueText();

           // Null input is allowed, so the user can clear the picker; GetSelectedCostMethod then
           // falls back to FIFO.
           LkpTypeCost.Properties.AllowNullInput = DefaultBoolean.True;
           LkpTypeCost.Properties.TextEditStyle = TextEditStyles.Standard;
           LkpTypeCost.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            // تخصيص الـ View
            var view =LkpTypeCost.Properties.View;
            if (view != null)
            {
                // Columns are generated from IdNameNullable's properties and then looked up by
                // name. Each lookup is null-checked, so a missing column is skipped instead of
                // throwing.
                view.PopulateColumns(methods);
                if (view.Columns[Localization2.UiStrings.bWi()] != null)
                    view.Columns[Localization2.UiStrings.bWi()].Visible = false;
                if (view.Columns[Localization2.UiStrings.gN()] != null)
                    view.Columns[Localization2.UiStrings.gN()].Caption =Localization2.UiStrings.cVM();
                view.OptionsView.ShowColumnHeaders = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.cVm(), 50);
            }
            // تحديد FIFO كقيمة افتراضية
           LkpTypeCost.EditValue = (int)Item.CostMethod.FIFO;
        }
        // ==========================================
        // دالة استخراج النوع من LkpTypeCost
        // ==========================================
        private Item.CostMethod GetSelectedCostMethod()
        {
            // Convert.ToInt32 accepts any boxed numeric EditValue. A non-numeric string would
            // throw, which the outer try in BtnLoad_Click catches. Null and DBNull map to FIFO,
            // and so does any integer that matches none of the six cases.
            int? val =LkpTypeCost.EditValue != null && LkpTypeCost.EditValue !=DBNull.Value
                ? Convert.ToInt32(LkpTypeCost.EditValue)
                : (int?)null;

            if (!val.HasValue)
                return Item.CostMethod.FIFO;

            switch (val.Value)
            {
                case (int)Item.CostMethod.FIFO: return Item.CostMethod.FIFO;
                case (int)Item.CostMethod.First: return Item.CostMethod.First;
                case (int)Item.CostMethod.Last: return Item.CostMethod.Last;
                case (int)Item.CostMethod.Min: return Item.CostMethod.Min;
                case (int)Item.CostMethod.Max: return Item.CostMethod.Max;
                case (int)Item.CostMethod.Average: return Item.CostMethod.Average;
                default: return Item.CostMethod.FIFO;
            }
        }
        void SetupStockOnHandGrid()
        {
            // Configures Gc.MainView only when it is a GridView; otherwise it returns with nothing
            // set.
            var v = Gc.MainView as GridView;
            if (v == null) return;

            // BeginUpdate and EndUpdate batch all the column and option changes into a single
            // repaint.
            v.BeginUpdate();
            v.Columns.Clear();

            v.OptionsBehavior.ReadOnly = true;
            v.OptionsView.ShowGroupPanel = false;
            v.OptionsView.ColumnAutoWidth = false;
            v.OptionsView.ShowFooter = true;
            v.OptionsView.ShowAutoFilterRow = true;

            v.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            v.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            v.Appearance.HeaderPanel.Font = new Font(v.Appearance.HeaderPanel.Font, FontStyle.Bold);

            var cIdx = v.Columns.AddVisible(Localization2.UiStrings.NW() , Localization2.UiStrings.NoHeader());
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;

            // Fills the unbound row-number column with ListSourceRowIndex + 1; for example,
            // data-source row 0 shows 1. The number follows the row's position in the data source,
            // so sorting moves the numbers with their rows.
            v.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == cIdx && e.IsGetData) e.Value = e.ListSourceRowIndex + 1;
            };

            v.Columns.AddVisible(Localization2.UiStrings.Xo() , Localization2.UiStrings.XK());
            v.Columns.AddVisible(Localization2.UiStrings.mf() , Localization2.UiStrings.aXP());
            v.Columns.AddVisible(Localization2.UiStrings.My() , Localization2.UiStrings.bvx());
            v.Columns.AddVisible(Localization2.UiStrings.ItemCodeField() , Localization2.UiStrings.aDq());
            v.Columns.AddVisible(Localization2.UiStrings.ItemNameField() , Localization2.UiStrings.XJ());
            v.Columns.AddVisible(Localization2.UiStrings.MZ() , Localization2.UiStrings.Lr());

            v.Columns.AddVisible(Localization2.UiStrings.ne() , Localization2.UiStrings.ctX());
            v.Columns.AddVisible(Localization2.UiStrings.cUK() , Localization2.UiStrings.Xj());
            v.Columns.AddVisible(Localization2.UiStrings.aXZ() , Localization2.UiStrings.cut());
            v.Columns.AddVisible(Localization2.UiStrings.aXz() , Localization2.UiStrings.cVN());
            v.Columns.AddVisible(Localization2.UiStrings.ctV() , Localization2.UiStrings.cVn());
            v.Columns.AddVisible(Localization2.UiStrings.ctW() , Localization2.UiStrings.ctw());

            // Five columns are formatted, and moneyCols marks four of them. For cUK, Array.IndexOf
            // returns -1, so it gets the bEG format; the other four get
            // MelroliaMoneyPrint.BaseColumnFormat. All five are right-aligned.
            var moneyCols = new[] { Localization2.UiStrings.aXZ() , Localization2.UiStrings.aXz() , Localization2.UiStrings.ctV() , Localization2.UiStrings.ctW() };
            foreach (var f in new[] { Localization2.UiStrings.cUK() , Localization2.UiStrings.aXZ() , Localization2.UiStrings.aXz() , Localization2.UiStrings.ctV() , Localization2.UiStrings.ctW() })
            {
                var col = v.Columns[f];
                if (col != null)
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = Array.IndexOf(moneyCols, f) >= 0 ? MelroliaMoneyPrint.BaseColumnFormat : Localization2.UiStrings.bEG();
                    col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                }
            }

            // Footer sums for three columns, each with its label formatted by
            // MelroliaMoneyPrint.SummaryFormat.
            AddSummary(Localization2.UiStrings.cUK() , Localization2.UiStrings.cVO());
            AddSummary(Localization2.UiStrings.ctV() , Localization2.UiStrings.cVo());
            AddSummary(Localization2.UiStrings.ctW() , Localization2.UiStrings.cVP());

            // Without cost permission, the aXZ and ctV columns are hidden and also removed from
            // the customization form, so the user cannot turn them back on.
            MelroliaReportCostGuard.ReadScreenPermission(Localization2.UiStrings.aIA() , Localization2.UiStrings.aIA(), out bool canViewCost, out _);
            if (!canViewCost)
            {
                foreach (var fn in new[] { Localization2.UiStrings.aXZ() , Localization2.UiStrings.ctV() })
                {
                    var col = v.Columns[fn];
                    if (col != null)
                    {
                        col.Visible = false;
                        col.OptionsColumn.ShowInCustomizationForm = false;
                    }
                }
            }

            MelroliaUiPerformanceHelper.SafeBestFitColumns(v, Localization2.UiStrings.cVp(), 100);
            v.EndUpdate();

            // Existing summaries are cleared first, so calling this again replaces a column's
            // total instead of stacking a duplicate. A missing column is skipped.
            void AddSummary(string field, string label)
            {
                var col = v.Columns[field];
                if (col == null) return;
                col.Summary.Clear();
                col.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, field , MelroliaMoneyPrint.SummaryFormat(label)));
            }
        }
        /// <summary>
        /// Locks the load and print buttons and all four filter editors during a query, so the
        /// filters cannot change while it runs.
        /// </summary>
        private void ToggleButtons(bool enabled)
        {  
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpStore.Enabled = enabled;
            LkpCatItem.Enabled = enabled;
            LkpItem.Enabled = enabled;
            LkpTypeCost.Enabled = enabled;
        }
        /// <summary>
        /// An async void handler, so the outer catch is the last place its exceptions are handled.
        /// It covers failures from ToggleButtons, the lookup load and filter reading, and it
        /// re-enables the controls.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                ToggleButtons(false);
                await LoadLookupsAsync(true);

                // Reads the filters with `as int?`, so any non-int value becomes null. For
                // example, the designer gives LkpCatItem a boxed decimal 0; until a row with an
                // int value is picked, categoryId is null.
                int? storeId = LkpStore.EditValue as int?;
                int? categoryId = LkpCatItem.EditValue as int?;
                int? itemId = LkpItem.EditValue as int?;
                Item.CostMethod method = GetSelectedCostMethod();

                // The overlay covers only Gc and is closed in the inner finally on every path.
                _overlay = SplashScreenManager.ShowOverlayForm(Gc);
                try
                {
                    var repo = new OpsInventoryReports();
                    // Passing ct to Task.Run, plus the check inside it, means a cancellation that
                    // arrives before the work starts ends as OperationCanceledException, which is
                    // ignored below.
                    var data = await System.Threading.Tasks.Task.Run(() => { ct.ThrowIfCancellationRequested(); return repo.GetStockOnHand(storeId, categoryId, itemId, method); }, ct);
                    var v = (GridView)Gc.MainView;
                    // Binding and best-fit happen between BeginDataUpdate and EndDataUpdate, so
                    // the grid refreshes once.
                    v.BeginDataUpdate();
                    Gc.DataSource = data;
                    MelroliaUiPerformanceHelper.SafeBestFitColumns(v, Localization2.UiStrings.cVp(), 100);
                    v.EndDataUpdate();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, Localization2.UiStrings.lhC(), Localization2.UiStrings.aIA(), null, Localization2.UiStrings.lhc(), null, null, null, MelroliaErrorSeverity.Error);
                    MessageBox.Show(Localization2.UiStrings.lhD(), Localization2.UiStrings.KKP(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Always runs, so the overlay is closed and the controls are re-enabled after
                    // success, cancellation or failure.
                    if (_overlay != null)
                        SplashScreenManager.CloseOverlayForm(_overlay);
                    _overlay = null;
                    ToggleButtons(true);
                }
            }
            catch (Exception ex){ToggleButtons(true); MelroliaUiGuard.Report(ex, Localization2.UiStrings.lHs(), Localization2.UiStrings.aIA(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);}
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            // Passes Gc with today's date as both range bounds, along with the form's Name and the
            // form itself. It prints whatever is bound at that moment, which may be nothing if
            // Load was never clicked.
            ClsMain.Instance.ShowGeneralReport(
                Localization2.UiStrings.cVQ(), Localization2.UiStrings.cVq(), System.DateTime.Today, System.DateTime.Today,
                Gc, Localization2.UiStrings.cVR(), null, null, null, true, Name, this
            );
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
        #region Helper



        /// <summary>
        /// ملء LookUpEdit بالبيانات بدون تخزين lookup كخاصية
        /// </summary>
        public void InitializeLkp(
            GridLookUpEdit lkp,
            DataTable dataSource,
            string displayMember,
            string valueMember,
            string defaultColumn = null)
        {
            // A null source is replaced with an empty table, so the Columns.Contains, Rows and
            // PopulateColumns calls below still work.
            dataSource = dataSource ?? new DataTable();

            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;

            lkp.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            lkp.Properties.AllowNullInput = DefaultBoolean.True;
            lkp.Properties.TextEditStyle = TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            // تحديد الصف الافتراضي
            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
            {
                // Picks the first row whose value does not equal the RP() string and whose default
                // column converts to true. A DBNull in that column makes Convert.ToBoolean throw,
                // which lands in the catch of LoadLookupsCoreAsync.
                foreach (DataRow row in dataSource.Rows)
                {
                    if (row[valueMember].ToString() != Localization2.UiStrings.RP() && Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        break;
                    }
                }
            }

            // تخصيص الرئيسية
            var view = lkp.Properties.View;
            if (view != null)
            {
                // Columns are cleared and rebuilt from the current source on every call, so
                // rebinding does not leave stale or duplicate columns.
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);

                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsBehavior.Editable = false;

                // إخفاء الأعمدة الداعمة الحساسة
                if (view.Columns[valueMember] != null) view.Columns[valueMember].Visible = false;
                // Hides the value column and the default-flag column, so only the remaining fields
                // show in the popup.
                if (!string.IsNullOrEmpty(defaultColumn) && view.Columns[defaultColumn] != null)
                    view.Columns[defaultColumn].Visible = false;

                // تعريب رؤوس الأعمدة المرجعية لطبقة التقارير صرف المخزون الحالي.
                var headerCaptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Localization2.UiStrings.Xo() , Localization2.UiStrings.XK() },
                    { Localization2.UiStrings.ByJ() , Localization2.UiStrings.bwg() },
                    { Localization2.UiStrings.ItemCodeField() , Localization2.UiStrings.aDq() },
                    { Localization2.UiStrings.mf() , Localization2.UiStrings.aXP() },
                    { Localization2.UiStrings.MZ() , Localization2.UiStrings.XI() },
                    { Localization2.UiStrings.My() , Localization2.UiStrings.cVf() },
                    { Localization2.UiStrings.ItemNameField() , Localization2.UiStrings.XJ() },
                    { Localization2.UiStrings.cVG() , Localization2.UiStrings.Lm() }
                };

                // The dictionary ignores case, so a field that differs only in case still gets its
                // caption. Fields not in the dictionary keep the caption generated by
                // PopulateColumns.
                foreach (GridColumn col in view.Columns)
                {
                    if (headerCaptions.TryGetValue(col.FieldName , out string caption))
                        col.Caption = caption;
                }

                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.cVr(), 80);
            }
        }

        #endregion

        #region UiPerformance
        private void LoadLookupsDeferred()
        {
            // A fire-and-forget call with showErrors false; the returned task is discarded. Its
            // failures are caught inside LoadLookupsCoreAsync.
            _ = LoadLookupsAsync(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels a pending report query before the form closes.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
        #endregion


        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Exports Gc using the form's Text, today's date as both bounds, the Analytical
            // template and the Grid export format.
            ClsMain.Instance.ExportToExel(this.Text, Gc, this, Localization2.UiStrings.cVs(), Localization2.UiStrings.cVq(), DateTime.Today, DateTime.Today, Localization2.UiStrings.cVR(), null, null, null, true, null, null, null, MelroliaPrintTemplate.Analytical, MelroliaExportFormats.Grid, null);
        }

        #region Designer
        /// <summary>
        /// Can remain null, which is why Dispose checks it before disposing.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraEditors.PanelControl PnlTop;
        private DevExpress.XtraLayout.LayoutControl layoutControl2;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraEditors.GridLookUpEdit LkpItem;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpStore;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView21;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCatItem;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DevExpress.XtraEditors.GridLookUpEdit LkpTypeCost;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a top panel holds the filters and buttons, and Gc sits below it, all
        /// laid out right to left. BtnLoad is the AcceptButton, so pressing Enter runs the report,
        /// and LkpCatItem starts with a decimal 0 EditValue.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.PnlTop = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.LkpItem = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpStore = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView21 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpCatItem = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpTypeCost = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView3 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).BeginInit();
            this.PnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).BeginInit();
            this.layoutControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LkpItem.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView21)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCatItem.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpTypeCost.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.PnlTop);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = Localization2.UiStrings.Hr();
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = Localization2.UiStrings.Hr();
            // 
            // PnlTop
            // 
            this.PnlTop.Controls.Add(this.layoutControl2);
            this.PnlTop.Location = new System.Drawing.Point(6, 6);
            this.PnlTop.Name = Localization2.UiStrings.ctZ();
            this.PnlTop.Size = new System.Drawing.Size(991, 130);
            this.PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            this.layoutControl2.Controls.Add(this.BtnExport);
            this.layoutControl2.Controls.Add(this.BtnLoad);
            this.layoutControl2.Controls.Add(this.BtnPrint);
            this.layoutControl2.Controls.Add(this.LkpItem);
            this.layoutControl2.Controls.Add(this.LkpStore);
            this.layoutControl2.Controls.Add(this.LkpCatItem);
            this.layoutControl2.Controls.Add(this.LkpTypeCost);
            this.layoutControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl2.Location = new System.Drawing.Point(2, 2);
            this.layoutControl2.Name = Localization2.UiStrings.ctz();
            this.layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl2.Root = this.layoutControlGroup2;
            this.layoutControl2.Size = new System.Drawing.Size(987, 126);
            this.layoutControl2.TabIndex = 0;
            this.layoutControl2.Text = Localization2.UiStrings.ctz();
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(15, 81);
            this.BtnExport.Name = Localization2.UiStrings.cUA();
            this.BtnExport.Size = new System.Drawing.Size(331, 30);
            this.BtnExport.StyleController = this.layoutControl2;
            this.BtnExport.TabIndex = 25;
            this.BtnExport.Text = Localization2.UiStrings.aLy();
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(677, 81);
            this.BtnLoad.Name = Localization2.UiStrings.cUa();
            this.BtnLoad.Size = new System.Drawing.Size(295, 30);
            this.BtnLoad.StyleController = this.layoutControl2;
            this.BtnLoad.TabIndex = 7;
            this.BtnLoad.Text = Localization2.UiStrings.cUB();
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(352, 81);
            this.BtnPrint.Name = Localization2.UiStrings.cUb();
            this.BtnPrint.Size = new System.Drawing.Size(319, 30);
            this.BtnPrint.StyleController = this.layoutControl2;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = Localization2.UiStrings.ajY();
            this.BtnPrint.Click += new System.EventHandler(this.BtnPrint_Click);
            // 
            // LkpItem
            // 
            this.LkpItem.Location = new System.Drawing.Point(677, 37);
            this.LkpItem.Name = Localization2.UiStrings.cuM();
            this.LkpItem.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpItem.Properties.Appearance.Options.UseFont = true;
            this.LkpItem.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpItem.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpItem.Properties.PopupView = this.gridView1;
            this.LkpItem.Size = new System.Drawing.Size(257, 38);
            this.LkpItem.StyleController = this.layoutControl2;
            this.LkpItem.TabIndex = 6;
            // 
            // gridView1
            // 
            this.gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView1.Name = Localization2.UiStrings.cum();
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            // 
            // LkpStore
            // 
            this.LkpStore.Location = new System.Drawing.Point(201, 37);
            this.LkpStore.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.LkpStore.Name = Localization2.UiStrings.cUC();
            this.LkpStore.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpStore.Properties.Appearance.Options.UseFont = true;
            this.LkpStore.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpStore.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpStore.Properties.PopupView = this.gridView21;
            this.LkpStore.Size = new System.Drawing.Size(86, 38);
            this.LkpStore.StyleController = this.layoutControl2;
            this.LkpStore.TabIndex = 18;
            // 
            // gridView21
            // 
            this.gridView21.DetailHeight = 377;
            this.gridView21.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView21.Name = Localization2.UiStrings.cUc();
            this.gridView21.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridView21.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView21.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCatItem
            // 
            this.LkpCatItem.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.LkpCatItem.Location = new System.Drawing.Point(351, 36);
            this.LkpCatItem.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LkpCatItem.Name = Localization2.UiStrings.cUD();
            this.LkpCatItem.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpCatItem.Properties.Appearance.Options.UseFont = true;
            this.LkpCatItem.Properties.Appearance.Options.UseTextOptions = true;
            this.LkpCatItem.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.LkpCatItem.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.LkpCatItem.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCatItem.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Buffered;
            this.LkpCatItem.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpCatItem.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpCatItem.Size = new System.Drawing.Size(258, 38);
            this.LkpCatItem.StyleController = this.layoutControl2;
            this.LkpCatItem.TabIndex = 7;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.DetailHeight = 377;
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = Localization2.UiStrings.cUd();
            this.gridLookUpEdit1View.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // LkpTypeCost
            // 
            this.LkpTypeCost.Location = new System.Drawing.Point(15, 37);
            this.LkpTypeCost.Name = Localization2.UiStrings.cVT();
            this.LkpTypeCost.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpTypeCost.Properties.Appearance.Options.UseFont = true;
            this.LkpTypeCost.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpTypeCost.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpTypeCost.Properties.PopupView = this.gridView3;
            this.LkpTypeCost.Size = new System.Drawing.Size(99, 38);
            this.LkpTypeCost.StyleController = this.layoutControl2;
            this.LkpTypeCost.TabIndex = 4;
            // 
            // gridView3
            // 
            this.gridView3.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView3.Name = Localization2.UiStrings.cVt();
            this.gridView3.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView3.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControlGroup2
            // 
            this.layoutControlGroup2.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup2.GroupBordersVisible = false;
            this.layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup3});
            this.layoutControlGroup2.Name = Localization2.UiStrings.hb();
            this.layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup2.Size = new System.Drawing.Size(987, 126);
            this.layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            this.layoutControlGroup3.AppearanceGroup.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup3.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup3.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            this.layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem4,
            this.layoutControlItem11,
            this.layoutControlItem12,
            this.layoutControlItem3,
            this.layoutControlItem10});
            this.layoutControlGroup3.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup3.Name = Localization2.UiStrings.jH();
            this.layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 2, 2, 2);
            this.layoutControlGroup3.Size = new System.Drawing.Size(975, 114);
            this.layoutControlGroup3.Text = Localization2.UiStrings.cUE();
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.BtnPrint;
            this.layoutControlItem1.Location = new System.Drawing.Point(337, 44);
            this.layoutControlItem1.Name = Localization2.UiStrings.hC();
            this.layoutControlItem1.Size = new System.Drawing.Size(325, 36);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.LkpTypeCost;
            this.layoutControlItem2.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem2.CustomizationFormText = Localization2.UiStrings.bLN();
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.Name = Localization2.UiStrings.hE();
            this.layoutControlItem2.Size = new System.Drawing.Size(186, 44);
            this.layoutControlItem2.Text = Localization2.UiStrings.cVU();
            this.layoutControlItem2.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.BtnExport;
            this.layoutControlItem4.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem4.Name = Localization2.UiStrings.he();
            this.layoutControlItem4.Size = new System.Drawing.Size(337, 36);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.LkpItem;
            this.layoutControlItem11.Location = new System.Drawing.Point(662, 0);
            this.layoutControlItem11.Name = Localization2.UiStrings.cuo();
            this.layoutControlItem11.Size = new System.Drawing.Size(301, 44);
            this.layoutControlItem11.Text = Localization2.UiStrings.aDq();
            this.layoutControlItem11.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem11.TextToControlDistance = 5;
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.Control = this.BtnLoad;
            this.layoutControlItem12.Location = new System.Drawing.Point(662, 44);
            this.layoutControlItem12.Name = Localization2.UiStrings.hg();
            this.layoutControlItem12.Size = new System.Drawing.Size(301, 36);
            this.layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.LkpStore;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = Localization2.UiStrings.XK();
            this.layoutControlItem3.Location = new System.Drawing.Point(186, 0);
            this.layoutControlItem3.Name = Localization2.UiStrings.hf();
            this.layoutControlItem3.Size = new System.Drawing.Size(151, 44);
            this.layoutControlItem3.Text = Localization2.UiStrings.XK();
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.LkpCatItem;
            this.layoutControlItem10.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem10.CustomizationFormText = Localization2.UiStrings.cUe();
            this.layoutControlItem10.Location = new System.Drawing.Point(337, 0);
            this.layoutControlItem10.Name = Localization2.UiStrings.hD();
            this.layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.layoutControlItem10.Size = new System.Drawing.Size(325, 44);
            this.layoutControlItem10.Text = Localization2.UiStrings.aXP();
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 154);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = Localization2.UiStrings.cUG();
            this.Gc.Size = new System.Drawing.Size(967, 581);
            this.Gc.TabIndex = 2;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = Localization2.UiStrings.cUg();
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem15,
            this.layoutControlItem7});
            this.Root.Name = Localization2.UiStrings.hb();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.Control = this.PnlTop;
            this.layoutControlItem15.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem15.Name = Localization2.UiStrings.cUH();
            this.layoutControlItem15.Size = new System.Drawing.Size(997, 136);
            this.layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 136);
            this.layoutControlItem7.Name = Localization2.UiStrings.hg();
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(997, 611);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptInventoryStockOnHand
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = Localization2.UiStrings.aIA();
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Localization2.UiStrings.aIa();
            this.Load += new System.EventHandler(this.RptInventoryStockOnHand_Load);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).EndInit();
            this.PnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).EndInit();
            this.layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.LkpItem.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView21)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCatItem.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpTypeCost.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
