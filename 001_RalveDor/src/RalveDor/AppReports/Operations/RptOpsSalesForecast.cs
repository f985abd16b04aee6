/*
 * Collects forecast criteria (a date window, a history length, optional store, category and item
 * filters, and a forecast type), runs the forecast query on a background task, and shows the
 * returned table in a grid whose columns depend on the chosen type, alongside a panel of summary
 * values. _meta holds the metadata read from the latest result. Column captions, summary captions,
 * the currency shown, the printed filter line and the footer all read it, so it must be refreshed
 * before the columns are built. _cts and the input-disable step keep one load in flight.
 * _itemsLookupFailed keeps repeated item-lookup failures from showing a dialog on every filter
 * edit.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static RalveDor.Classes.MelroliaSalesForecastService;

namespace RalveDor.AppReports.Operations
{
    public partial class RptOpsSalesForecast : XtraForm
    {
        /// <summary>
        /// Each LoadForecastAsync call cancels the previous source and replaces it. The token is
        /// checked once, just before the service call starts inside Task.Run, and is also handed to
        /// Task.Run.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Handle of the overlay shown over TabControl while a forecast loads. The finally block of
        /// LoadForecastAsync closes it and resets it to null.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Set after the first failed item lookup so that later failures skip the log and the
        /// message box. A successful lookup clears it, so the next failure is reported again.
        /// </summary>
        private bool _itemsLookupFailed;
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraEditors.TextEdit TxtSearch;
        private DevExpress.XtraEditors.SpinEdit SpinHistoryMonths;
        private DevExpress.XtraEditors.ComboBoxEdit CmbForecastType;
        private DevExpress.XtraEditors.ComboBoxEdit CmbHistoryPeriod;
        private DevExpress.XtraEditors.GridLookUpEdit LkpItem;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCategory;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView2;
        private DevExpress.XtraEditors.GridLookUpEdit LkpStore;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraTab.XtraTabControl TabControl;
        private DevExpress.XtraTab.XtraTabPage TabForecast;
        private DevExpress.XtraGrid.GridControl GcForecast;
        private DevExpress.XtraGrid.Views.Grid.GridView GvForecast;
        private DevExpress.XtraTab.XtraTabPage TabSummary;
        private DevExpress.XtraLayout.LayoutControlGroup LcgFilters;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem21;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem22;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem23;
        private DevExpress.XtraLayout.LayoutControlGroup LcgReport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem25;
        private DevExpress.XtraLayout.LayoutControl layoutControl2;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.LabelControl LblDayCount;
        private DevExpress.XtraEditors.LabelControl LblMinDaily;
        private DevExpress.XtraEditors.LabelControl LblMaxDaily;
        private DevExpress.XtraEditors.LabelControl LblAvgDaily;
        private DevExpress.XtraEditors.LabelControl LblItemCount;
        private DevExpress.XtraEditors.LabelControl LblAvgConfidence;
        private DevExpress.XtraEditors.LabelControl LblGrowthRate;
        private DevExpress.XtraEditors.LabelControl LblTotalHistorical;
        private DevExpress.XtraEditors.LabelControl LblTotalForecast;
        private DevExpress.XtraEditors.LabelControl LblCriticalItems;
        private DevExpress.XtraEditors.LabelControl LblReorderItems;
        private DevExpress.XtraEditors.LabelControl LblTotalOrderValue;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem16;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem17;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem18;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem19;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem20;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemTotalOrderValue;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemReorderItems;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCriticalItems;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        /// <summary>
        /// Source of the store lookup table, filled in the Load handler before the store editor is
        /// bound.
        /// </summary>
        private readonly Stores _stores = new Stores();
        /// <summary>
        /// Source of the category lookup table, filled in the Load handler.
        /// </summary>
        private readonly Item _item = new Item();
        /// <summary>
        /// Serves both the item lookup queries and the forecast query itself.
        /// </summary>
        private readonly MelroliaSalesForecastService _forecastSvc = new MelroliaSalesForecastService();
        /// <summary>
        /// Replaced on every LoadItemsLookup call and bound as the item editor's data source.
        /// </summary>
        private DataTable _dtItemsLkp = new DataTable();
        /// <summary>
        /// Starts as an empty metadata object so that captions and the empty summary can be built
        /// before any forecast has loaded; ApplyMetadata replaces it after each load.
        /// </summary>
        private ForecastMetadata _meta = new ForecastMetadata();

        public RptOpsSalesForecast()
        {
            InitializeComponent();
            // The default window covers the next month. For a run on 15 March, From is 15 April
            // and To is 14 May, because To takes today plus two months minus one day.
            TxtDateFrom.DateTime = DateTime.Now.AddMonths(1).Date;
            TxtDateTo.DateTime = DateTime.Now.AddMonths(2).Date.AddDays(-1);
            // Set by hand because the SelectedIndex = 2 assignment in InitializeOptionLists runs
            // before the preset handler is attached, so that assignment does not update the spin.
            SpinHistoryMonths.Value = 12;

            // One-time view settings. The columns themselves are rebuilt on every load by
            // ConfigureSummaryGridView.
            ConfigureForecastGridView();
            InitializeOptionLists();
            Load += RptOpsSalesForecast_Load;
            // Each change to the search text, store or category re-runs the item query on the UI
            // thread, so typing in the search box issues one query per edit-value change.
            TxtSearch.EditValueChanged += (s, e) => LoadItemsLookup();
            LkpStore.EditValueChanged += (s, e) => LoadItemsLookup();
            LkpCategory.EditValueChanged += (s, e) => LoadItemsLookup();
            CmbForecastType.SelectedIndexChanged += CmbForecastType_SelectedIndexChanged;
            // A preset overwrites the spin value. The spin can still be edited afterwards to any
            // value in its 1 to 36 range.
            CmbHistoryPeriod.SelectedIndexChanged += (s, e) => ApplyHistoryPresetToSpin();
        }

        private void RptOpsSalesForecast_Load(object sender, EventArgs e)
        {
            // Both lookup tables must be loaded before InitializeLkp binds them below.
            _stores.Data_Get_Lkp();
            _item.Data_Get_LkpCat();

            // Passes the default-store column, so InitializeLkp preselects the first store flagged
            // as default. Categories get no default column and start empty.
            InitializeLkp(LkpStore, _stores.Dt_Get_Lkp, MyGeneral_Lib.LblStoreA, MyGeneral_Lib.ColStoreId, MyGeneral_Lib.ColIsDefaultStoreA);
            InitializeLkp(LkpCategory, _item.Dt_Categories, MyGeneral_Lib.ColCategoryA, MyGeneral_Lib.ColCategoryId);

            // Explicit call so the item list is populated from the initial filter values.
            LoadItemsLookup();

            // Selecting the first type fires SelectedIndexChanged, which sets whether the history
            // controls are enabled for that type.
            if (CmbForecastType.Properties.Items.Count > 0)
                CmbForecastType.SelectedIndex = 0;
            // Re-syncs the spin with the preset chosen in InitializeOptionLists.
            ApplyHistoryPresetToSpin();
            // Captions come from the default metadata. The value labels are then reset to the
            // empty summary.
            UpdateSummaryLabelsFromMetadata();
            ShowEmptySummary();
        }

        /// <summary>
        /// Fills both combos. The forecast type list comes from Captions, and the branches in
        /// ConfigureSummaryGridView and View_RowStyle compare against these texts.
        /// </summary>
        private void InitializeOptionLists()
        {
            CmbForecastType.Properties.Items.Clear();
            CmbForecastType.Properties.Items.AddRange(Captions);

            CmbHistoryPeriod.Properties.Items.Clear();
            CmbHistoryPeriod.Properties.Items.AddRange(new string[]
            {
                HistoryOption3Months,
                HistoryOption6Months,
                HistoryOption12Months,
                HistoryOption24Months
            });
            // Index 2 is the 12-month option in the array above, so the list order and this index
            // must change together.
            CmbHistoryPeriod.SelectedIndex = 2;
        }

        private void ApplyHistoryPresetToSpin()
        {
            // Matches by displayed text. Any text that is not a listed option, including empty
            // text, falls through to 12 months, as the 12-month option itself does.
            string period = CmbHistoryPeriod.Text;
            if (period == HistoryOption3Months)
                SpinHistoryMonths.Value = 3;
            else if (period == HistoryOption6Months)
                SpinHistoryMonths.Value = 6;
            else if (period == HistoryOption24Months)
                SpinHistoryMonths.Value = 24;
            else
                SpinHistoryMonths.Value = 12;
        }

        /// <summary>
        /// Disposes only the components container. Other fields are left as they are.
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
        /// Builds the control tree: a card group of filter editors and buttons on top, and a tab
        /// control below holding the detailed grid and a summary page of value labels with their
        /// captions. It also wires the three button clicks and the forecast type handler. The form
        /// and both layout controls are laid out right-to-left. The history spin is limited to 1 to
        /// 36, and both date editors start with a null value until the constructor sets them.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.TxtSearch = new DevExpress.XtraEditors.TextEdit();
            this.SpinHistoryMonths = new DevExpress.XtraEditors.SpinEdit();
            this.CmbForecastType = new DevExpress.XtraEditors.ComboBoxEdit();
            this.CmbHistoryPeriod = new DevExpress.XtraEditors.ComboBoxEdit();
            this.LkpItem = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpCategory = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpStore = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TabControl = new DevExpress.XtraTab.XtraTabControl();
            this.TabForecast = new DevExpress.XtraTab.XtraTabPage();
            this.GcForecast = new DevExpress.XtraGrid.GridControl();
            this.GvForecast = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TabSummary = new DevExpress.XtraTab.XtraTabPage();
            this.layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            this.LblCriticalItems = new DevExpress.XtraEditors.LabelControl();
            this.LblReorderItems = new DevExpress.XtraEditors.LabelControl();
            this.LblTotalOrderValue = new DevExpress.XtraEditors.LabelControl();
            this.LblDayCount = new DevExpress.XtraEditors.LabelControl();
            this.LblMinDaily = new DevExpress.XtraEditors.LabelControl();
            this.LblMaxDaily = new DevExpress.XtraEditors.LabelControl();
            this.LblAvgDaily = new DevExpress.XtraEditors.LabelControl();
            this.LblItemCount = new DevExpress.XtraEditors.LabelControl();
            this.LblAvgConfidence = new DevExpress.XtraEditors.LabelControl();
            this.LblGrowthRate = new DevExpress.XtraEditors.LabelControl();
            this.LblTotalHistorical = new DevExpress.XtraEditors.LabelControl();
            this.LblTotalForecast = new DevExpress.XtraEditors.LabelControl();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem16 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem17 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem18 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem19 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem20 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemTotalOrderValue = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemReorderItems = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemCriticalItems = new DevExpress.XtraLayout.LayoutControlItem();
            this.TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            this.TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LcgFilters = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.LcgReport = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem25 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem22 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem21 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem23 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TxtSearch.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpinHistoryMonths.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbForecastType.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbHistoryPeriod.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpItem.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCategory.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TabControl)).BeginInit();
            this.TabControl.SuspendLayout();
            this.TabForecast.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.GcForecast)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.GvForecast)).BeginInit();
            this.TabSummary.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).BeginInit();
            this.layoutControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem16)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem17)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem18)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem19)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem20)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemTotalOrderValue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemReorderItems)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCriticalItems)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LcgFilters)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LcgReport)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem25)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem22)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem21)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem23)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.TxtSearch);
            this.layoutControl1.Controls.Add(this.SpinHistoryMonths);
            this.layoutControl1.Controls.Add(this.CmbForecastType);
            this.layoutControl1.Controls.Add(this.CmbHistoryPeriod);
            this.layoutControl1.Controls.Add(this.LkpItem);
            this.layoutControl1.Controls.Add(this.LkpCategory);
            this.layoutControl1.Controls.Add(this.LkpStore);
            this.layoutControl1.Controls.Add(this.TabControl);
            this.layoutControl1.Controls.Add(this.TxtDateTo);
            this.layoutControl1.Controls.Add(this.TxtDateFrom);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(880, 162, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(1400, 754);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(28, 226);
            this.BtnExport.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new System.Drawing.Size(407, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 17;
            this.BtnExport.Text = "تصدير PDF";
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(441, 226);
            this.BtnPrint.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new System.Drawing.Size(465, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 16;
            this.BtnPrint.Text = "طباعة";
            this.BtnPrint.Click += new System.EventHandler(this.BtnPrint_Click);
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(912, 226);
            this.BtnLoad.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new System.Drawing.Size(460, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 15;
            this.BtnLoad.Text = "فتح التقرير";
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // TxtSearch
            // 
            this.TxtSearch.Location = new System.Drawing.Point(28, 182);
            this.TxtSearch.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtSearch.Name = "TxtSearch";
            this.TxtSearch.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtSearch.Properties.Appearance.Options.UseFont = true;
            this.TxtSearch.Properties.NullText = "بحث بالاسم أو الكود";
            this.TxtSearch.Size = new System.Drawing.Size(1219, 38);
            this.TxtSearch.StyleController = this.layoutControl1;
            this.TxtSearch.TabIndex = 14;
            // 
            // SpinHistoryMonths
            // 
            this.SpinHistoryMonths.EditValue = new decimal(new int[] {
            12,
            0,
            0,
            0});
            this.SpinHistoryMonths.Location = new System.Drawing.Point(28, 94);
            this.SpinHistoryMonths.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.SpinHistoryMonths.Name = "SpinHistoryMonths";
            this.SpinHistoryMonths.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.SpinHistoryMonths.Properties.Appearance.Options.UseFont = true;
            this.SpinHistoryMonths.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.SpinHistoryMonths.Properties.MaxValue = new decimal(new int[] {
            36,
            0,
            0,
            0});
            this.SpinHistoryMonths.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.SpinHistoryMonths.Size = new System.Drawing.Size(300, 38);
            this.SpinHistoryMonths.StyleController = this.layoutControl1;
            this.SpinHistoryMonths.TabIndex = 13;
            // 
            // CmbForecastType
            // 
            this.CmbForecastType.Location = new System.Drawing.Point(888, 94);
            this.CmbForecastType.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.CmbForecastType.Name = "CmbForecastType";
            this.CmbForecastType.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.CmbForecastType.Properties.Appearance.Options.UseFont = true;
            this.CmbForecastType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CmbForecastType.Size = new System.Drawing.Size(359, 38);
            this.CmbForecastType.StyleController = this.layoutControl1;
            this.CmbForecastType.TabIndex = 12;
            this.CmbForecastType.SelectedIndexChanged += new System.EventHandler(this.CmbForecastType_SelectedIndexChanged);
            // 
            // CmbHistoryPeriod
            // 
            this.CmbHistoryPeriod.Location = new System.Drawing.Point(459, 94);
            this.CmbHistoryPeriod.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.CmbHistoryPeriod.Name = "CmbHistoryPeriod";
            this.CmbHistoryPeriod.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.CmbHistoryPeriod.Properties.Appearance.Options.UseFont = true;
            this.CmbHistoryPeriod.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CmbHistoryPeriod.Size = new System.Drawing.Size(298, 38);
            this.CmbHistoryPeriod.StyleController = this.layoutControl1;
            this.CmbHistoryPeriod.TabIndex = 11;
            // 
            // LkpItem
            // 
            this.LkpItem.Location = new System.Drawing.Point(28, 138);
            this.LkpItem.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LkpItem.Name = "LkpItem";
            this.LkpItem.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LkpItem.Properties.Appearance.Options.UseFont = true;
            this.LkpItem.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpItem.Properties.NullText = "جميع الأصناف";
            this.LkpItem.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpItem.Size = new System.Drawing.Size(300, 38);
            this.LkpItem.StyleController = this.layoutControl1;
            this.LkpItem.TabIndex = 10;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.DetailHeight = 377;
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = "gridLookUpEdit1View";
            this.gridLookUpEdit1View.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCategory
            // 
            this.LkpCategory.Location = new System.Drawing.Point(459, 138);
            this.LkpCategory.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LkpCategory.Name = "LkpCategory";
            this.LkpCategory.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LkpCategory.Properties.Appearance.Options.UseFont = true;
            this.LkpCategory.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCategory.Properties.NullText = "جميع الفئات";
            this.LkpCategory.Properties.PopupView = this.gridView2;
            this.LkpCategory.Size = new System.Drawing.Size(298, 38);
            this.LkpCategory.StyleController = this.layoutControl1;
            this.LkpCategory.TabIndex = 9;
            // 
            // gridView2
            // 
            this.gridView2.DetailHeight = 377;
            this.gridView2.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView2.Name = "gridView2";
            this.gridView2.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView2.OptionsView.ShowGroupPanel = false;
            // 
            // LkpStore
            // 
            this.LkpStore.Location = new System.Drawing.Point(888, 138);
            this.LkpStore.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LkpStore.Name = "LkpStore";
            this.LkpStore.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LkpStore.Properties.Appearance.Options.UseFont = true;
            this.LkpStore.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpStore.Properties.NullText = "جميع المخازن";
            this.LkpStore.Properties.PopupView = this.gridView1;
            this.LkpStore.Size = new System.Drawing.Size(359, 38);
            this.LkpStore.StyleController = this.layoutControl1;
            this.LkpStore.TabIndex = 8;
            // 
            // gridView1
            // 
            this.gridView1.DetailHeight = 377;
            this.gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            // 
            // TabControl
            // 
            this.TabControl.Location = new System.Drawing.Point(32, 290);
            this.TabControl.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TabControl.Name = "TabControl";
            this.TabControl.SelectedTabPage = this.TabForecast;
            this.TabControl.Size = new System.Drawing.Size(1336, 432);
            this.TabControl.TabIndex = 5;
            this.TabControl.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this.TabForecast,
            this.TabSummary});
            // 
            // TabForecast
            // 
            this.TabForecast.Appearance.Header.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TabForecast.Appearance.Header.Options.UseFont = true;
            this.TabForecast.Appearance.HeaderActive.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TabForecast.Appearance.HeaderActive.Options.UseFont = true;
            this.TabForecast.Appearance.PageClient.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TabForecast.Appearance.PageClient.Options.UseFont = true;
            this.TabForecast.Controls.Add(this.GcForecast);
            this.TabForecast.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TabForecast.Name = "TabForecast";
            this.TabForecast.Size = new System.Drawing.Size(1334, 397);
            this.TabForecast.Text = "جدول التوقع التفصيلي";
            // 
            // GcForecast
            // 
            this.GcForecast.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GcForecast.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.GcForecast.Location = new System.Drawing.Point(0, 0);
            this.GcForecast.MainView = this.GvForecast;
            this.GcForecast.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.GcForecast.Name = "GcForecast";
            this.GcForecast.Size = new System.Drawing.Size(1334, 397);
            this.GcForecast.TabIndex = 0;
            this.GcForecast.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.GvForecast});
            // 
            // GvForecast
            // 
            this.GvForecast.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.GvForecast.Appearance.HeaderPanel.Options.UseFont = true;
            this.GvForecast.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.GvForecast.Appearance.Row.Options.UseFont = true;
            this.GvForecast.DetailHeight = 377;
            this.GvForecast.GridControl = this.GcForecast;
            this.GvForecast.Name = "GvForecast";
            this.GvForecast.OptionsEditForm.PopupEditFormWidth = 933;
            this.GvForecast.OptionsView.ShowGroupPanel = false;
            // 
            // TabSummary
            // 
            this.TabSummary.Appearance.Header.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TabSummary.Appearance.Header.Options.UseFont = true;
            this.TabSummary.Appearance.HeaderActive.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TabSummary.Appearance.HeaderActive.Options.UseFont = true;
            this.TabSummary.Appearance.PageClient.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TabSummary.Appearance.PageClient.Options.UseFont = true;
            this.TabSummary.Controls.Add(this.layoutControl2);
            this.TabSummary.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TabSummary.Name = "TabSummary";
            this.TabSummary.Size = new System.Drawing.Size(1334, 397);
            this.TabSummary.Text = "ملخص التوقع";
            // 
            // layoutControl2
            // 
            this.layoutControl2.Controls.Add(this.LblCriticalItems);
            this.layoutControl2.Controls.Add(this.LblReorderItems);
            this.layoutControl2.Controls.Add(this.LblTotalOrderValue);
            this.layoutControl2.Controls.Add(this.LblDayCount);
            this.layoutControl2.Controls.Add(this.LblMinDaily);
            this.layoutControl2.Controls.Add(this.LblMaxDaily);
            this.layoutControl2.Controls.Add(this.LblAvgDaily);
            this.layoutControl2.Controls.Add(this.LblItemCount);
            this.layoutControl2.Controls.Add(this.LblAvgConfidence);
            this.layoutControl2.Controls.Add(this.LblGrowthRate);
            this.layoutControl2.Controls.Add(this.LblTotalHistorical);
            this.layoutControl2.Controls.Add(this.LblTotalForecast);
            this.layoutControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl2.Location = new System.Drawing.Point(0, 0);
            this.layoutControl2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.layoutControl2.Name = "layoutControl2";
            this.layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl2.Root = this.Root;
            this.layoutControl2.Size = new System.Drawing.Size(1334, 397);
            this.layoutControl2.TabIndex = 0;
            this.layoutControl2.Text = "layoutControl2";
            // 
            // LblCriticalItems
            // 
            this.LblCriticalItems.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblCriticalItems.Appearance.ForeColor = System.Drawing.Color.Firebrick;
            this.LblCriticalItems.Appearance.Options.UseFont = true;
            this.LblCriticalItems.Appearance.Options.UseForeColor = true;
            this.LblCriticalItems.Location = new System.Drawing.Point(1160, 286);
            this.LblCriticalItems.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblCriticalItems.Name = "LblCriticalItems";
            this.LblCriticalItems.Size = new System.Drawing.Size(9, 30);
            this.LblCriticalItems.StyleController = this.layoutControl2;
            this.LblCriticalItems.TabIndex = 15;
            this.LblCriticalItems.Text = "-";
            // 
            // LblReorderItems
            // 
            this.LblReorderItems.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblReorderItems.Appearance.ForeColor = System.Drawing.Color.DarkOrange;
            this.LblReorderItems.Appearance.Options.UseFont = true;
            this.LblReorderItems.Appearance.Options.UseForeColor = true;
            this.LblReorderItems.Location = new System.Drawing.Point(1160, 214);
            this.LblReorderItems.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblReorderItems.Name = "LblReorderItems";
            this.LblReorderItems.Size = new System.Drawing.Size(9, 30);
            this.LblReorderItems.StyleController = this.layoutControl2;
            this.LblReorderItems.TabIndex = 14;
            this.LblReorderItems.Text = "-";
            // 
            // LblTotalOrderValue
            // 
            this.LblTotalOrderValue.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblTotalOrderValue.Appearance.ForeColor = System.Drawing.Color.DarkBlue;
            this.LblTotalOrderValue.Appearance.Options.UseFont = true;
            this.LblTotalOrderValue.Appearance.Options.UseForeColor = true;
            this.LblTotalOrderValue.Location = new System.Drawing.Point(1160, 178);
            this.LblTotalOrderValue.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblTotalOrderValue.Name = "LblTotalOrderValue";
            this.LblTotalOrderValue.Size = new System.Drawing.Size(9, 30);
            this.LblTotalOrderValue.StyleController = this.layoutControl2;
            this.LblTotalOrderValue.TabIndex = 13;
            this.LblTotalOrderValue.Text = "-";
            // 
            // LblDayCount
            // 
            this.LblDayCount.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblDayCount.Appearance.ForeColor = System.Drawing.Color.DarkSlateBlue;
            this.LblDayCount.Appearance.Options.UseFont = true;
            this.LblDayCount.Appearance.Options.UseForeColor = true;
            this.LblDayCount.Location = new System.Drawing.Point(16, 178);
            this.LblDayCount.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblDayCount.Name = "LblDayCount";
            this.LblDayCount.Size = new System.Drawing.Size(9, 30);
            this.LblDayCount.StyleController = this.layoutControl2;
            this.LblDayCount.TabIndex = 12;
            this.LblDayCount.Text = "-";
            // 
            // LblMinDaily
            // 
            this.LblMinDaily.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblMinDaily.Appearance.ForeColor = System.Drawing.Color.Firebrick;
            this.LblMinDaily.Appearance.Options.UseFont = true;
            this.LblMinDaily.Appearance.Options.UseForeColor = true;
            this.LblMinDaily.Location = new System.Drawing.Point(16, 142);
            this.LblMinDaily.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblMinDaily.Name = "LblMinDaily";
            this.LblMinDaily.Size = new System.Drawing.Size(9, 30);
            this.LblMinDaily.StyleController = this.layoutControl2;
            this.LblMinDaily.TabIndex = 11;
            this.LblMinDaily.Text = "-";
            // 
            // LblMaxDaily
            // 
            this.LblMaxDaily.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblMaxDaily.Appearance.ForeColor = System.Drawing.Color.SeaGreen;
            this.LblMaxDaily.Appearance.Options.UseFont = true;
            this.LblMaxDaily.Appearance.Options.UseForeColor = true;
            this.LblMaxDaily.Location = new System.Drawing.Point(16, 106);
            this.LblMaxDaily.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblMaxDaily.Name = "LblMaxDaily";
            this.LblMaxDaily.Size = new System.Drawing.Size(9, 30);
            this.LblMaxDaily.StyleController = this.layoutControl2;
            this.LblMaxDaily.TabIndex = 10;
            this.LblMaxDaily.Text = "-";
            // 
            // LblAvgDaily
            // 
            this.LblAvgDaily.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblAvgDaily.Appearance.ForeColor = System.Drawing.Color.DarkOrange;
            this.LblAvgDaily.Appearance.Options.UseFont = true;
            this.LblAvgDaily.Appearance.Options.UseForeColor = true;
            this.LblAvgDaily.Location = new System.Drawing.Point(16, 16);
            this.LblAvgDaily.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblAvgDaily.Name = "LblAvgDaily";
            this.LblAvgDaily.Size = new System.Drawing.Size(9, 30);
            this.LblAvgDaily.StyleController = this.layoutControl2;
            this.LblAvgDaily.TabIndex = 9;
            this.LblAvgDaily.Text = "-";
            // 
            // LblItemCount
            // 
            this.LblItemCount.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.LblItemCount.Appearance.ForeColor = System.Drawing.Color.MediumPurple;
            this.LblItemCount.Appearance.Options.UseFont = true;
            this.LblItemCount.Appearance.Options.UseForeColor = true;
            this.LblItemCount.Location = new System.Drawing.Point(1160, 250);
            this.LblItemCount.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblItemCount.Name = "LblItemCount";
            this.LblItemCount.Size = new System.Drawing.Size(9, 30);
            this.LblItemCount.StyleController = this.layoutControl2;
            this.LblItemCount.TabIndex = 8;
            this.LblItemCount.Text = "-";
            // 
            // LblAvgConfidence
            // 
            this.LblAvgConfidence.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblAvgConfidence.Appearance.ForeColor = System.Drawing.Color.CornflowerBlue;
            this.LblAvgConfidence.Appearance.Options.UseFont = true;
            this.LblAvgConfidence.Appearance.Options.UseForeColor = true;
            this.LblAvgConfidence.Location = new System.Drawing.Point(1151, 142);
            this.LblAvgConfidence.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblAvgConfidence.Name = "LblAvgConfidence";
            this.LblAvgConfidence.Size = new System.Drawing.Size(18, 30);
            this.LblAvgConfidence.StyleController = this.layoutControl2;
            this.LblAvgConfidence.TabIndex = 7;
            this.LblAvgConfidence.Text = "0%";
            // 
            // LblGrowthRate
            // 
            this.LblGrowthRate.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblGrowthRate.Appearance.ForeColor = System.Drawing.Color.Green;
            this.LblGrowthRate.Appearance.Options.UseFont = true;
            this.LblGrowthRate.Appearance.Options.UseForeColor = true;
            this.LblGrowthRate.Location = new System.Drawing.Point(1151, 106);
            this.LblGrowthRate.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblGrowthRate.Name = "LblGrowthRate";
            this.LblGrowthRate.Size = new System.Drawing.Size(18, 30);
            this.LblGrowthRate.StyleController = this.layoutControl2;
            this.LblGrowthRate.TabIndex = 6;
            this.LblGrowthRate.Text = "0%";
            // 
            // LblTotalHistorical
            // 
            this.LblTotalHistorical.Appearance.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold);
            this.LblTotalHistorical.Appearance.ForeColor = System.Drawing.Color.Gray;
            this.LblTotalHistorical.Appearance.Options.UseFont = true;
            this.LblTotalHistorical.Appearance.Options.UseForeColor = true;
            this.LblTotalHistorical.Location = new System.Drawing.Point(180, 16);
            this.LblTotalHistorical.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblTotalHistorical.Name = "LblTotalHistorical";
            this.LblTotalHistorical.Size = new System.Drawing.Size(10, 23);
            this.LblTotalHistorical.StyleController = this.layoutControl2;
            this.LblTotalHistorical.TabIndex = 5;
            this.LblTotalHistorical.Text = "-";
            // 
            // LblTotalForecast
            // 
            this.LblTotalForecast.Appearance.Font = new System.Drawing.Font("Tahoma", 21.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblTotalForecast.Appearance.ForeColor = System.Drawing.Color.DarkBlue;
            this.LblTotalForecast.Appearance.Options.UseFont = true;
            this.LblTotalForecast.Appearance.Options.UseForeColor = true;
            this.LblTotalForecast.Location = new System.Drawing.Point(1185, 45);
            this.LblTotalForecast.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LblTotalForecast.Name = "LblTotalForecast";
            this.LblTotalForecast.Size = new System.Drawing.Size(133, 55);
            this.LblTotalForecast.StyleController = this.layoutControl2;
            this.LblTotalForecast.TabIndex = 4;
            this.LblTotalForecast.Text = "-";
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem12,
            this.layoutControlItem13,
            this.layoutControlItem14,
            this.layoutControlItem15,
            this.layoutControlItem16,
            this.layoutControlItem17,
            this.layoutControlItem18,
            this.layoutControlItem19,
            this.layoutControlItem20,
            this.layoutControlItemTotalOrderValue,
            this.layoutControlItemReorderItems,
            this.layoutControlItemCriticalItems});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1334, 397);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem12.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem12.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem12.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem12.Control = this.LblTotalForecast;
            this.layoutControlItem12.Location = new System.Drawing.Point(329, 0);
            this.layoutControlItem12.Name = "layoutControlItem12";
            this.layoutControlItem12.Size = new System.Drawing.Size(979, 90);
            this.layoutControlItem12.Text = "إجمالي التوقع";
            this.layoutControlItem12.TextLocation = DevExpress.Utils.Locations.Right;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem13.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem13.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem13.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem13.Control = this.LblTotalHistorical;
            this.layoutControlItem13.Location = new System.Drawing.Point(164, 0);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new System.Drawing.Size(165, 90);
            this.layoutControlItem13.Text = "إجمالي التاريخي";
            // 
            // layoutControlItem14
            // 
            this.layoutControlItem14.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem14.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem14.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem14.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem14.Control = this.LblGrowthRate;
            this.layoutControlItem14.Location = new System.Drawing.Point(164, 90);
            this.layoutControlItem14.Name = "layoutControlItem14";
            this.layoutControlItem14.Size = new System.Drawing.Size(1144, 36);
            this.layoutControlItem14.Text = "الاتجاه والقوة";
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem15.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem15.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem15.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem15.Control = this.LblAvgConfidence;
            this.layoutControlItem15.Location = new System.Drawing.Point(164, 126);
            this.layoutControlItem15.Name = "layoutControlItem15";
            this.layoutControlItem15.Size = new System.Drawing.Size(1144, 36);
            this.layoutControlItem15.Text = "متوسط الثقة";
            // 
            // layoutControlItem16
            // 
            this.layoutControlItem16.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem16.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem16.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem16.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItem16.Control = this.LblItemCount;
            this.layoutControlItem16.Location = new System.Drawing.Point(164, 234);
            this.layoutControlItem16.Name = "layoutControlItem16";
            this.layoutControlItem16.Size = new System.Drawing.Size(1144, 36);
            this.layoutControlItem16.Text = "عدد الأصناف";
            // 
            // layoutControlItem17
            // 
            this.layoutControlItem17.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem17.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem17.Control = this.LblAvgDaily;
            this.layoutControlItem17.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem17.Name = "layoutControlItem17";
            this.layoutControlItem17.Size = new System.Drawing.Size(164, 90);
            this.layoutControlItem17.Text = "متوسط اليومي";
            // 
            // layoutControlItem18
            // 
            this.layoutControlItem18.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem18.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem18.Control = this.LblMaxDaily;
            this.layoutControlItem18.Location = new System.Drawing.Point(0, 90);
            this.layoutControlItem18.Name = "layoutControlItem18";
            this.layoutControlItem18.Size = new System.Drawing.Size(164, 36);
            this.layoutControlItem18.Text = "أعظم يوم";
            // 
            // layoutControlItem19
            // 
            this.layoutControlItem19.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem19.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem19.Control = this.LblMinDaily;
            this.layoutControlItem19.Location = new System.Drawing.Point(0, 126);
            this.layoutControlItem19.Name = "layoutControlItem19";
            this.layoutControlItem19.Size = new System.Drawing.Size(164, 36);
            this.layoutControlItem19.Text = "أقل يوم";
            // 
            // layoutControlItem20
            // 
            this.layoutControlItem20.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem20.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem20.Control = this.LblDayCount;
            this.layoutControlItem20.Location = new System.Drawing.Point(0, 162);
            this.layoutControlItem20.Name = "layoutControlItem20";
            this.layoutControlItem20.Size = new System.Drawing.Size(164, 108);
            this.layoutControlItem20.Text = "عدد الايام";
            // 
            // layoutControlItemTotalOrderValue
            // 
            this.layoutControlItemTotalOrderValue.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItemTotalOrderValue.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemTotalOrderValue.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItemTotalOrderValue.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItemTotalOrderValue.Control = this.LblTotalOrderValue;
            this.layoutControlItemTotalOrderValue.Location = new System.Drawing.Point(164, 162);
            this.layoutControlItemTotalOrderValue.Name = "layoutControlItemTotalOrderValue";
            this.layoutControlItemTotalOrderValue.Size = new System.Drawing.Size(1144, 36);
            this.layoutControlItemTotalOrderValue.Text = "إجمالي مبلغ الطلب";
            // 
            // layoutControlItemReorderItems
            // 
            this.layoutControlItemReorderItems.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItemReorderItems.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemReorderItems.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItemReorderItems.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItemReorderItems.Control = this.LblReorderItems;
            this.layoutControlItemReorderItems.Location = new System.Drawing.Point(164, 198);
            this.layoutControlItemReorderItems.Name = "layoutControlItemReorderItems";
            this.layoutControlItemReorderItems.Size = new System.Drawing.Size(1144, 36);
            this.layoutControlItemReorderItems.Text = "عدد الأصناف الأقل من نقطة اعادة الطلب";
            // 
            // layoutControlItemCriticalItems
            // 
            this.layoutControlItemCriticalItems.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItemCriticalItems.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemCriticalItems.AppearanceItemCaptionDisabled.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItemCriticalItems.AppearanceItemCaptionDisabled.Options.UseFont = true;
            this.layoutControlItemCriticalItems.Control = this.LblCriticalItems;
            this.layoutControlItemCriticalItems.Location = new System.Drawing.Point(0, 270);
            this.layoutControlItemCriticalItems.Name = "layoutControlItemCriticalItems";
            this.layoutControlItemCriticalItems.Size = new System.Drawing.Size(1308, 101);
            this.layoutControlItemCriticalItems.Text = "الأصناف المتوقع أن تنفد";
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(458, 50);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.DisplayFormat.FormatString = "yyyy-MM-dd";
            this.TxtDateTo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateTo.Properties.EditFormat.FormatString = "yyyy-MM-dd";
            this.TxtDateTo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateTo.Properties.Mask.EditMask = "yyyy-MM-dd";
            this.TxtDateTo.Size = new System.Drawing.Size(299, 38);
            this.TxtDateTo.StyleController = this.layoutControl1;
            this.TxtDateTo.TabIndex = 2;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(888, 50);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.DisplayFormat.FormatString = "yyyy-MM-dd";
            this.TxtDateFrom.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateFrom.Properties.EditFormat.FormatString = "yyyy-MM-dd";
            this.TxtDateFrom.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateFrom.Properties.Mask.EditMask = "yyyy-MM-dd";
            this.TxtDateFrom.Size = new System.Drawing.Size(359, 38);
            this.TxtDateFrom.StyleController = this.layoutControl1;
            this.TxtDateFrom.TabIndex = 2;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.LcgFilters,
            this.LcgReport});
            this.layoutControlGroup1.Name = " ";
            this.layoutControlGroup1.Size = new System.Drawing.Size(1400, 754);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // LcgFilters
            // 
            this.LcgFilters.AppearanceGroup.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LcgFilters.AppearanceGroup.Options.UseFont = true;
            this.LcgFilters.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LcgFilters.AppearanceItemCaption.Options.UseFont = true;
            this.LcgFilters.GroupStyle = DevExpress.Utils.GroupStyle.Card;
            this.LcgFilters.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem5,
            this.layoutControlItem6,
            this.layoutControlItem8,
            this.layoutControlItem7,
            this.layoutControlItem9,
            this.layoutControlItem2,
            this.layoutControlItem1,
            this.emptySpaceItem1,
            this.layoutControlItem21,
            this.layoutControlItem22,
            this.layoutControlItem23});
            this.LcgFilters.Location = new System.Drawing.Point(0, 0);
            this.LcgFilters.Name = "LcgFilters";
            this.LcgFilters.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 8, 8);
            this.LcgFilters.Size = new System.Drawing.Size(1374, 258);
            this.LcgFilters.Text = "إدخال معايير التوقع";
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.LkpStore;
            this.layoutControlItem3.Location = new System.Drawing.Point(860, 88);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(490, 44);
            this.layoutControlItem3.Text = "المخزن الهدف:";
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.LkpCategory;
            this.layoutControlItem4.Location = new System.Drawing.Point(431, 88);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(429, 44);
            this.layoutControlItem4.Text = "الفئة:";
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.LkpItem;
            this.layoutControlItem5.Location = new System.Drawing.Point(0, 88);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Size = new System.Drawing.Size(431, 44);
            this.layoutControlItem5.Text = "الصنف:";
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.CmbHistoryPeriod;
            this.layoutControlItem6.Location = new System.Drawing.Point(431, 44);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new System.Drawing.Size(429, 44);
            this.layoutControlItem6.Text = "مدة التاريخي:";
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.SpinHistoryMonths;
            this.layoutControlItem8.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(431, 44);
            this.layoutControlItem8.Text = "شهر:";
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.CmbForecastType;
            this.layoutControlItem7.Location = new System.Drawing.Point(860, 44);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Size = new System.Drawing.Size(490, 44);
            this.layoutControlItem7.Text = "نوع التوقع:";
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.TxtSearch;
            this.layoutControlItem9.Location = new System.Drawing.Point(0, 132);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(1350, 44);
            this.layoutControlItem9.Text = "البحث:";
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.TxtDateFrom;
            this.layoutControlItem2.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem2.CustomizationFormText = "إلي تاريخ";
            this.layoutControlItem2.Location = new System.Drawing.Point(860, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(490, 44);
            this.layoutControlItem2.Text = "إلي تاريخ";
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.TxtDateTo;
            this.layoutControlItem1.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem1.CustomizationFormText = "إلي تاريخ";
            this.layoutControlItem1.Location = new System.Drawing.Point(430, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(430, 44);
            this.layoutControlItem1.Text = "عدد الشهور المتوقعة:";
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.Location = new System.Drawing.Point(0, 0);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(430, 44);
            // 
            // LcgReport
            // 
            this.LcgReport.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem25});
            this.LcgReport.Location = new System.Drawing.Point(0, 258);
            this.LcgReport.Name = "LcgReport";
            this.LcgReport.Size = new System.Drawing.Size(1374, 470);
            this.LcgReport.TextVisible = false;
            // 
            // layoutControlItem25
            // 
            this.layoutControlItem25.Control = this.TabControl;
            this.layoutControlItem25.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem25.Name = "layoutControlItem25";
            this.layoutControlItem25.Size = new System.Drawing.Size(1342, 438);
            this.layoutControlItem25.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem25.TextVisible = false;
            // 
            // layoutControlItem22
            // 
            this.layoutControlItem22.Control = this.BtnPrint;
            this.layoutControlItem22.Location = new System.Drawing.Point(413, 176);
            this.layoutControlItem22.Name = "layoutControlItem22";
            this.layoutControlItem22.Size = new System.Drawing.Size(471, 36);
            this.layoutControlItem22.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem22.TextVisible = false;
            // 
            // layoutControlItem21
            // 
            this.layoutControlItem21.Control = this.BtnLoad;
            this.layoutControlItem21.Location = new System.Drawing.Point(884, 176);
            this.layoutControlItem21.Name = "layoutControlItem21";
            this.layoutControlItem21.Size = new System.Drawing.Size(466, 36);
            this.layoutControlItem21.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem21.TextVisible = false;
            // 
            // layoutControlItem23
            // 
            this.layoutControlItem23.Control = this.BtnExport;
            this.layoutControlItem23.Location = new System.Drawing.Point(0, 176);
            this.layoutControlItem23.Name = "layoutControlItem23";
            this.layoutControlItem23.Size = new System.Drawing.Size(413, 36);
            this.layoutControlItem23.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem23.TextVisible = false;
            // 
            // RptOpsSalesForecast
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1400, 754);
            this.Controls.Add(this.layoutControl1);
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "RptOpsSalesForecast";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.Text = "اسقاطات المبيعات";
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TxtSearch.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpinHistoryMonths.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbForecastType.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbHistoryPeriod.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpItem.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCategory.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TabControl)).EndInit();
            this.TabControl.ResumeLayout(false);
            this.TabForecast.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.GcForecast)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.GvForecast)).EndInit();
            this.TabSummary.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).EndInit();
            this.layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem16)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem17)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem18)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem19)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem20)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemTotalOrderValue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemReorderItems)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemCriticalItems)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LcgFilters)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LcgReport)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem25)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem22)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem21)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem23)).EndInit();
            this.ResumeLayout(false);

        }

        #region Loaders

        /// <summary>
        /// Binds a GridLookUpEdit to a table and shows the value column's matching display column
        /// as text. When defaultColumn is given and present, it also preselects the first row
        /// flagged in that column. The popup columns are regenerated from the data source on every
        /// call.
        /// </summary>
        public void InitializeLkp(GridLookUpEdit lkp, DataTable dataSource, string displayMember, string valueMember, string defaultColumn = null)
        {
            // Set basic properties
            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            // Overrides the NullText set on the editor at design time.
            lkp.Properties.NullText = MyGeneral_Lib.ChooseModel;

            // Configure editor settings
            lkp.Properties.AllowNullInput = DefaultBoolean.True;
            lkp.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;

            lkp.Properties.ImmediatePopup = true;
            // Typing filters the popup to rows that start with the typed text, and the popup opens
            // immediately.
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            // Set default value if specified
            if (!string.IsNullOrEmpty(defaultColumn) &&
                dataSource?.Columns.Contains(defaultColumn) == true)
            {
                // Takes the first row whose value is not "-1" and whose flag is true. For rows
                // (-1, true), (3, false), (5, true), EditValue becomes 5.
                foreach (DataRow row in dataSource.Rows)
                {
                    if (row[valueMember].ToString() != "-1" &&
                        Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        // Stops at the first match, so with several flagged rows the earliest one
                        // wins.
                        break;
                    }
                }
            }

            // Configure popup view
            var view = lkp.Properties.View;
            // Rebuilds the popup columns from the newly bound table so they match its schema.
            if (view != null)
            {
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);

                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                // The popup is for picking only, never editing.
                view.OptionsBehavior.Editable = false;

                // Hide specific columns
                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;

                // The flag column only drives the preselection, so it is hidden from the popup.
                if (!string.IsNullOrEmpty(defaultColumn) &&
                    view.Columns[defaultColumn] != null)
                    view.Columns[defaultColumn].Visible = false;

                // Sizes the columns through the shared helper once the set of visible columns is
                // final.
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, MelroliaUiPerformanceHelper.DefaultDataGridViewStyleOptions, 150);
            }
        }

        /// <summary>
        /// Re-queries the item list for the current store, category and search text, then rebinds
        /// LkpItem. Because InitializeLkp is called without a default column, no item is
        /// preselected.
        /// </summary>
        private void LoadItemsLookup()
        {
            try
            {
                int? storeId = ToNullableInt(LkpStore.EditValue);
                int? categoryId = ToNullableInt(LkpCategory.EditValue);
                // A null search text becomes an empty string. Surrounding spaces are trimmed
                // before the query.
                string search = (TxtSearch.EditValue ?? string.Empty).ToString().Trim();

                _dtItemsLkp = GetItemsLookup(storeId, categoryId, search);
                // Binds through the shared binder first. ConfigureLkpItemGridView then clears and
                // rebuilds the popup columns with item-specific captions and widths.
                InitializeLkp(LkpItem, _dtItemsLkp, MyGeneral_Lib.ColItemUnitA, MyGeneral_Lib.ColItemUnitId);
                ConfigureLkpItemGridView();
                // Cleared only after the bind and column setup both succeed.
                _itemsLookupFailed = false;
            }
            catch (Exception ex)
            {
                // Only the first failure in a run of consecutive failures is logged and shown.
                if (_itemsLookupFailed)
                    return;
                _itemsLookupFailed = true;
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "Forecast items lookup",
                    "RptOpsSalesForecast",
                    handlingAction: "LoadItemsLookup",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    "تعذر تحميل قائمة الأصناف. تحقق من الاتصال أو الصلاحيات ثم حدّث النافذة.",
                    "تحذير");
            }
        }

        /// <summary>
        /// Lays out the item popup: hides the id columns, sets captions, widths and alignment for
        /// the visible ones, best-fits them, then raises widths to fixed minimums. BeginUpdate and
        /// EndUpdate in finally keep the view from redrawing midway, even when a step throws.
        /// </summary>
        private void ConfigureLkpItemGridView()
        {
            var view = LkpItem.Properties.View as GridView;
            if (view == null)
                return;

            view.BeginUpdate();
            try
            {
                // The view is cleared and repopulated from the data source already bound in
                // InitializeLkp.
                view.Columns.Clear();
                view.PopulateColumns(LkpItem.Properties.DataSource);
                view.OptionsBehavior.Editable = false;
                view.OptionsBehavior.ReadOnly = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ColumnAutoWidth = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;

                // Id and store-name columns are hidden. Missing fields are skipped by
                // HideIfPresent.
                HideIfPresent(view, MyGeneral_Lib.ColItemUnitId);
                HideIfPresent(view, MyGeneral_Lib.ColItemId);
                HideIfPresent(view, MyGeneral_Lib.ColCategoryId);
                HideIfPresent(view, MyGeneral_Lib.ColStoreId);
                HideIfPresent(view, MyGeneral_Lib.ColStoreA);

                // Display: code, item, category, unit, and the store quantity when present.
                ConfigureLkpColumn(view, MyGeneral_Lib.ColItemUnitCode, MyGeneral_Lib.LblCodeA, 130, HorzAlignment.Center);
                // Each call is a no-op when the field is absent from the lookup table.
                ConfigureLkpColumn(view, MyGeneral_Lib.ColItemUnitA, MyGeneral_Lib.ColItemA, 260, HorzAlignment.Near);
                ConfigureLkpColumn(view, MyGeneral_Lib.ColCategoryA, MyGeneral_Lib.ColCategoryNameArabic, 150, HorzAlignment.Near);
                ConfigureLkpColumn(view, MyGeneral_Lib.ColUnitA, MyGeneral_Lib.LblUnitA, 90, HorzAlignment.Center);

                // The store quantity column is placed only when the lookup table contains it. It
                // is pinned at visible index 4, after the four descriptive columns.
                if (view.Columns[MyGeneral_Lib.ColStoreItem] != null)
                {
                    ConfigureLkpColumn(view, MyGeneral_Lib.ColStoreItem, MyGeneral_Lib.ColStoreA, 95, HorzAlignment.Far, DecimalFormat);
                    view.Columns[MyGeneral_Lib.ColStoreItem].VisibleIndex = 4;
                }

                // Best fit may narrow columns below the widths set above. The AutoWidthColumn
                // calls that follow restore a floor.
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, MelroliaUiPerformanceHelper.DefaultDataGridViewStyleOptions, 150);

                // These floors also replace the MinWidth values set by ConfigureLkpColumn. For
                // example, the item name's minimum goes from 260 down to 220.
                AutoWidthColumn(view, MyGeneral_Lib.ColItemUnitCode, 120);
                AutoWidthColumn(view, MyGeneral_Lib.ColItemUnitA, 220);
                AutoWidthColumn(view, MyGeneral_Lib.ColCategoryA, 130);
                AutoWidthColumn(view, MyGeneral_Lib.ColUnitA, 80);
                AutoWidthColumn(view, MyGeneral_Lib.ColStoreItem, 85);
            }
            finally
            {
                view.EndUpdate();
            }
        }

        /// <summary>
        /// Shows and styles one popup column if it exists. Width and MinWidth are set to the same
        /// value, and cells are left read-only.
        /// </summary>
        private void ConfigureLkpColumn(GridView view, string fieldName, string caption, int width, HorzAlignment alignment, string format = null)
        {
            var column = view.Columns[fieldName];
            if (column == null)
                return;

            column.Visible = true;
            column.Caption = caption;
            column.Width = width;
            column.MinWidth = width;
            column.OptionsColumn.AllowEdit = false;
            column.OptionsColumn.ReadOnly = true;
            column.AppearanceCell.TextOptions.HAlignment = alignment;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            column.AppearanceHeader.TextOptions.VAlignment = VertAlignment.Center;

            // Only columns given a format get a numeric display format. The others keep the
            // default formatting.
            if (!string.IsNullOrWhiteSpace(format))
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                column.DisplayFormat.FormatString = format;
            }
        }

        /// <summary>
        /// Static helper that tolerates fields missing from the current table.
        /// </summary>
        private static void HideIfPresent(GridView view, string fieldName)
        {
            var column = view.Columns[fieldName];
            if (column != null)
                column.Visible = false;
        }

        /// <summary>
        /// Raises a column to at least minWidth and keeps any wider best-fit width. With minWidth
        /// 220, a best-fit width of 180 becomes 220, while 300 stays 300.
        /// </summary>
        private static void AutoWidthColumn(GridView view, string fieldName, int minWidth)
        {
            var column = view.Columns[fieldName];
            if (column == null)
                return;

            if (column.Width < minWidth)
                column.Width = minWidth;
            // MinWidth is set in both cases, so a later user resize cannot go below it.
            column.MinWidth = minWidth;
        }

        /// <summary>
        /// Thin pass-through so the lookup query has a single call site in this form.
        /// </summary>
        private DataTable GetItemsLookup(int? storeId, int? categoryId, string search)
        {
            return _forecastSvc.GetItemsLookup(storeId, categoryId, search);
        }

        /// <summary>
        /// Validates the dates, snapshots every input on the UI thread, disables the inputs, shows
        /// an overlay, runs the service query on a worker thread, then displays the result. The
        /// finally block always removes the overlay and re-enables the inputs.
        /// </summary>
        private async Task LoadForecastAsync()
        {
            // Inputs are disabled during a load, so this mainly guards any path that calls in
            // again before the previous task finished.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Time parts are dropped, so the window runs from date to date.
            var forecastFrom = TxtDateFrom.DateTime.Date;
            var forecastTo = TxtDateTo.DateTime.Date;

            // Checked before anything is disabled. Equal dates pass and give a one-day window.
            if (forecastTo < forecastFrom)
            {
                MessageBox.Show(
                    "تاريخ إلى يجب أن يكون بعد تاريخ من.",
                    MelroliaGeneral_Lib.LblWarning);
                return;
            }

            int? storeId = ToNullableInt(LkpStore.EditValue);
            int? categoryId = ToNullableInt(LkpCategory.EditValue);
            int? itemUnitId = ToNullableInt(LkpItem.EditValue);
            // The spin holds a decimal, which Convert.ToInt32 turns into a whole month count.
            int historyMonths = Convert.ToInt32(SpinHistoryMonths.Value);

            // The combo text selects both the forecast kind and the grid column layout.
            string mode = CmbForecastType.Text;

            // Disabled before the overlay appears. The finally block restores them whatever the
            // outcome.
            SetReportInputsEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(TabControl);

            try
            {
                // Inside the try block, so a failure here is logged and shown like a query
                // failure.
                var kind = ResolveKind(mode);

                // Only the locals captured above reach the worker thread. No control is read
                // inside the lambda.
                var dtForecast = await Task.Run(() =>
                {
                    // A load already superseded before the task starts throws here and ends in the
                    // silent cancellation catch.
                    ct.ThrowIfCancellationRequested();
                    return _forecastSvc.LoadForecast(kind, forecastFrom, forecastTo, itemUnitId, categoryId, storeId, historyMonths);
                }, ct);

                // Runs after the await on the UI thread. A null or empty result is still
                // displayed, which clears the previous grid and summary before the notice below.
                DisplayForecast(dtForecast, mode);

                // The no-data notice follows the display, so the grid is already emptied when the
                // message shows.
                if (dtForecast == null || dtForecast.Rows.Count == 0)
                {
                    MessageBox.Show(
                        "لا توجد بيانات متاحة لهذه الأصناف / الفئات / المخازن والفترة الزمنية.",
                        MelroliaGeneral_Lib.LblInformation);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Logs with the form name for context, then shows a generic hint instead of the
                // exception text.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    MelroliaGeneral_Lib.MessageBoxErrorLoadingSales,
                    this.Name, handlingAction: MelroliaGeneral_Lib.LblForecastDisplayDailyProjections,
                    severity: MelroliaErrorSeverity.Error);

                MessageBox.Show(
                    "تعذر تحميل التوقع. جرّب تقليل عدد الشهور التاريخية أو تغيير نطاق الفئات / الأصناف أو مراجعة الاتصال بالقاعدة.",
                    "تحذير");
            }
            finally
            {
                // Closes the overlay only if one was opened. Setting it to null keeps a stale
                // handle from being closed twice.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetReportInputsEnabled(true);
            }
        }

        /// <summary>
        /// Metadata must be applied before the columns are built, because AppendCurrency captions and the
        /// summary currency read _meta.
        /// </summary>
        private void DisplayForecast(DataTable dtForecast, string mode)
        {
            // Must come first: the captions built by AppendCurrency inside
            // ConfigureSummaryGridView read _meta.
            ApplyMetadata(dtForecast);

            GridView forecastView = GcForecast.MainView as GridView;
            if (forecastView == null) return;

            // Data updates are batched so that binding, rebuilding the columns and best-fitting
            // happen in one refresh.
            forecastView.BeginDataUpdate();
            try
            {
                GcForecast.DataSource = dtForecast;
                ConfigureSummaryGridView(mode, forecastView);
                MelroliaUiPerformanceHelper.SafeBestFitColumns(forecastView, MelroliaUiPerformanceHelper.DefaultDataGridViewStyleOptions, 150);
            }
            finally
            {
                forecastView.EndDataUpdate();
            }

            // Runs after the grid is bound, using the same table and mode.
            PopulateSummaryPanel(dtForecast, mode);
        }

        /// <summary>
        /// Replaces _meta with metadata read from the result table and refreshes the summary
        /// captions to match it.
        /// </summary>
        private void ApplyMetadata(DataTable dtForecast)
        {
            _meta = ReadMetadata(dtForecast);
            UpdateSummaryLabelsFromMetadata();
        }

        /// <summary>
        /// One-time view settings shared by every forecast type. The footer is switched on so that
        /// the per-column summaries added later are visible.
        /// </summary>
        private void ConfigureForecastGridView()
        {
            GridView forecastView = GcForecast.MainView as GridView;
            if (forecastView == null) return;

            forecastView.BeginUpdate();
            try
            {
                forecastView.Columns.Clear();

                forecastView.OptionsBehavior.ReadOnly = true;
                forecastView.OptionsBehavior.Editable = false;
                forecastView.OptionsView.ShowGroupPanel = false;
                forecastView.OptionsView.ColumnAutoWidth = false;
                forecastView.OptionsView.ShowFooter = true;
                forecastView.OptionsSelection.EnableAppearanceFocusedCell = false;

                // Creates a bold copy of the current header font rather than changing the existing
                // font in place.
                forecastView.Appearance.HeaderPanel.Font = new Font(forecastView.Appearance.HeaderPanel.Font, FontStyle.Bold);
                forecastView.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
                forecastView.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            }
            finally
            {
                forecastView.EndUpdate();
            }
        }

        /// <summary>
        /// Rebuilds the grid columns for the chosen type. Each branch adds columns in display
        /// order, and any text not matched by the first three branches falls into the last one.
        /// Summary types are Sum for quantities and amounts, Average for rates, confidence and day
        /// counts, and Max for the adjusted normal order.
        /// </summary>
        private void ConfigureSummaryGridView(string mode, GridView view)
        {
            view.Columns.Clear();
            if (mode == ChartForecastOption)
            {
                AddSummaryColumn(view, MyGeneral_Lib.ColItemUnitA, ColItemNameArabic, 220);
                AddSummaryColumn(view, MyGeneral_Lib.ColCategoryA, MyGeneral_Lib.ColCategoryNameArabic, 130);
                AddSummaryColumn(view, MyGeneral_Lib.ColStoreA, MyGeneral_Lib.ColStoreNameArabic, 130);
                AddSummaryColumn(view, ColTotalForecast, "إجمالي التوقع", 100, NumberFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColAverageDaily, "متوسط اليومي", 120, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColPeakDay, AppendCurrency("أعظم يوم"), 145, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColGrowthRate, "معدل التغيير", 100, PercentFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColAvgConfidence, "درجة الثقة", 105, DefaultFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColMinDaily, "أقل يوم", 120, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColAvgDailyOrder, AppendCurrency("متوسط الطلب اليومي"), 145, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, MyGeneral_Lib.ColAvailableBalanceA, MyGeneral_Lib.ColAvailableBalanceA, 90, PercentFormat, SummaryItemType.Average);
                AddSummaryColumn(view, MyGeneral_Lib.ColAvgSalesQuantityDaily, MyGeneral_Lib.ColAvgSalesQuantityDaily, 190);
                AddSummaryColumn(view, MyGeneral_Lib.ColReorderPoint, MyGeneral_Lib.ColReorderPoint, 110);
            }
            else if (mode == ChartOrderOption)
            {
                AddSummaryColumn(view, ColSafeStockPercentage, "نسبة الأمان", 100, PercentageFormat);
                AddSummaryColumn(view, MyGeneral_Lib.ColAvailableBalanceA, MyGeneral_Lib.ColAvailableBalanceA, 95);
                AddSummaryColumn(view, MyGeneral_Lib.ColItemUnitA, ColItemNameArabic, 210);
                AddSummaryColumn(view, MyGeneral_Lib.ColStoreA, MyGeneral_Lib.ColStoreNameArabic, 120);
                AddSummaryColumn(view, MyGeneral_Lib.ColStoreItem, MyGeneral_Lib.ColStoreOrderPlaced, 110, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColOrderStatus, AppendCurrency("حالة الطلبية"), 140, DecimalFormat, SummaryItemType.Sum);

                AddSummaryColumn(view, ColDaysRemaining, "المتبقي (أيام)", 95, DefaultFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColDaysDepleted, "أيام النفاد", 95, DefaultFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColCoverageDays, CaptionCoverageDays, 95, DefaultFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColNormalExpectedOrderQuantity, "الكمية المتوقعة (بالطلبية العادية)", 120, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColOfferExpectedOrderQuantity, AppendCurrency("الكمية المتوقعة (بالطلبية البزلة)"), 140, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColReorderStatus, CaptionReorderStatus, 95);
                AddSummaryColumn(view, ColOrderNotes, CaptionOrderNotes, 190);
                AddSummaryColumn(view, ColAdjustedNormalOrder, AppendCurrency("الطلبية العادية"), 135, DecimalFormat, SummaryItemType.Max);
            }
            else if (mode == ItemSelectionOption)
            {
                AddSummaryColumn(view, MyGeneral_Lib.ColItemUnitA, ColItemNameArabic, 230);
                AddSummaryColumn(view, MyGeneral_Lib.ColCategoryA, MyGeneral_Lib.ColCategoryNameArabic, 120);
                AddSummaryColumn(view, MyGeneral_Lib.ColStoreA, MyGeneral_Lib.ColStoreNameArabic, 120);
                AddSummaryColumn(view, MyGeneral_Lib.ColStoreItem, CaptionStoreQuantity, 115, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColDailyDemand, CaptionDailyDemand, 125, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColAvgConfidence, "درجة الثقة", 95, DefaultFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColCoverageDays, CaptionCoverageDays, 95, DefaultFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColSafetyStock, CaptionSafetyStock, 120, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColServiceLevel, CaptionServiceLevel, 110, PercentFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColSuggestedQuantity, CaptionSuggestedQuantity, 115, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColSuggestedAmount, AppendCurrency(CaptionSuggestedAmount), 140, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColStatusIcon, "حالة المخزون", 120);
                AddSummaryColumn(view, ColRowStatus, "رتبة الحالة", 90, NumberFormat);
            }
            else
            {
                AddSummaryColumn(view, ColOutOfStockPercentage, "نسبة الأمان", 100, PercentageFormat);
                AddSummaryColumn(view, MyGeneral_Lib.ColAvailableBalanceA, MyGeneral_Lib.ColAvailableBalanceA, 95);
                AddSummaryColumn(view, MyGeneral_Lib.ColItemUnitA, ColItemNameArabic, 220);
                AddSummaryColumn(view, MyGeneral_Lib.ColCategoryA, MyGeneral_Lib.ColCategoryNameArabic, 120);
                AddSummaryColumn(view, MyGeneral_Lib.ColStoreA, MyGeneral_Lib.ColStoreNameArabic, 120);
                AddSummaryColumn(view, ColForecastAmount, "مبلغ التوقع", 115, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColForecastAmountA, AppendCurrency("المبلغ المتوقع"), 140, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColRiskAmount, AppendCurrency("مبلغ الخطر"), 140, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColRiskAmountA, AppendCurrency("المبلغ المعرّض للخطر"), 140, DecimalFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColOrderCount, CaptionOrderCount, 100, NumberFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColStockoutDays, CaptionStockoutDays, 100, NumberFormat, SummaryItemType.Sum);
                AddSummaryColumn(view, ColAverageCost, AppendCurrency(CaptionAverageCost), 130, DecimalFormat, SummaryItemType.Average);
                AddSummaryColumn(view, ColRecommendation, CaptionRecommendation, 140);
            }
            // Added after the branch columns, then moved to visible index 0, so the serial number
            // always comes first.
            SetupSerialColumnAsSummary(view);
            // Unsubscribing first keeps exactly one RowStyle handler on the view, however many
            // loads run.
            view.RowStyle -= View_RowStyle;
            view.RowStyle += View_RowStyle;
        }

        /// <summary>
        /// Reads _meta at call time, so captions reflect the metadata of the last ApplyMetadata
        /// call.
        /// </summary>
        private string AppendCurrency(string text)
        {
            return _meta.AppendCurrency(text);
        }

        /// <summary>
        /// Adds one read-only visible column. When a format is given, its values are numeric:
        /// centred for fields whose name contains ColPercentage, far-aligned otherwise. A footer
        /// summary is added when a summary type other than None is requested.
        /// </summary>
        private void AddSummaryColumn(GridView view, string fieldName, string caption, int width, string format = null, SummaryItemType summaryType = SummaryItemType.None)
        {
            GridColumn column = view.Columns.AddVisible(fieldName, caption);
            column.Width = width;
            column.OptionsColumn.AllowEdit = false;
            column.OptionsColumn.ReadOnly = true;

            if (!string.IsNullOrWhiteSpace(format))
            {
                // Matching ignores case and finds the text anywhere in the field name.
                if (fieldName.IndexOf(MyGeneral_Lib.ColPercentage, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    column.DisplayFormat.FormatType = FormatType.Numeric;
                    column.DisplayFormat.FormatString = format;
                    column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
                }
                else
                {
                    column.DisplayFormat.FormatType = FormatType.Numeric;
                    column.DisplayFormat.FormatString = format;
                    column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }
            }

            // Count uses the record-count label. Every other type, Average and Max included, uses
            // the total label with the column's format, falling back to DecimalFormat when none
            // was given. For a Sum column with NumberFormat, the footer pattern becomes the total
            // label followed by {0:NumberFormat}.
            if (summaryType != SummaryItemType.None)
            {
                column.SummaryItem.SummaryType = summaryType;
                column.SummaryItem.DisplayFormat =
                    summaryType == SummaryItemType.Count
                        ? "عدد السجلات: {0}"
                        : "الإجمالي: {0:" + (format ?? DecimalFormat) + "}";
            }
        }

        /// <summary>
        /// Ensures a serial-number column exists, places it first and gives it a Count footer.
        /// ConfigureSummaryGridView clears the columns on every load, so it is normally recreated
        /// each time.
        /// </summary>
        private void SetupSerialColumnAsSummary(GridView view)
        {
            if (view == null)
                return;

            // ابحث عن العمود
            GridColumn serialColumn = view.Columns[MyGeneral_Lib.ColIdentityRow];

            // إذا لم يكن موجودًا، أنشئه كعمود غير مرتبط UnboundColumn
            if (serialColumn == null)
            {
                // Created without a data field. Marking it unbound as Integer makes the grid
                // request its values through CustomUnboundColumnData.
                serialColumn = view.Columns.AddField(MyGeneral_Lib.ColIdentityRow);
                serialColumn.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
                serialColumn.Caption = "مسلسل";
                serialColumn.Visible = true;

                // ضع معالج البيانات لتوليد الرقم
                view.CustomUnboundColumnData -= CustomUnboundColumnData;
                // The handler is detached before being attached so that repeated loads leave a
                // single subscription.
                view.CustomUnboundColumnData += CustomUnboundColumnData;
            }

            // إعدادات شكلية عامة
            serialColumn.VisibleIndex = 0; // أول عمود من اليمين
            serialColumn.Width = 40;
            serialColumn.OptionsColumn.AllowEdit = false;
            serialColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            serialColumn.SummaryItem.SummaryType = SummaryItemType.Count;
            // The footer counts rows and uses the shared count label as its format.
            serialColumn.SummaryItem.DisplayFormat =MyGeneral_Lib.LblCountA;
        }


        /// <summary>
        /// Supplies the serial number as the row's position in the data source plus one. The number
        /// follows the table's own order, not the sorted view: after sorting descending on five
        /// rows, the top row shows 5.
        /// </summary>
        private void CustomUnboundColumnData(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDataEventArgs e)
        {
            // نستخدمه فقط لتوليد التسلسل الرقمي في أثناء عرض الجدول
            if (e.IsGetData && e.Column != null && e.Column.FieldName == MyGeneral_Lib.ColIdentityRow)
            {
                e.Value = e.ListSourceRowIndex + 1;
            }
        }

        #endregion



        #region Actions

        /// <summary>
        /// Sets only the caption texts of the twelve summary layout items from the current
        /// metadata. ApplySummary fills the matching value labels.
        /// </summary>
        private void UpdateSummaryLabelsFromMetadata()
        {
            var summary = BuildCaptions(_meta);

            layoutControlItem12.Text = summary.TotalForecast;
            layoutControlItem13.Text = summary.TotalHistorical;
            layoutControlItem14.Text = summary.GrowthRate;
            layoutControlItem15.Text = summary.AvgConfidence;
            layoutControlItem16.Text = summary.ItemCount;
            layoutControlItem17.Text = summary.AvgDaily;
            layoutControlItem18.Text = summary.MaxDaily;
            layoutControlItem19.Text = summary.MinDaily;
            layoutControlItem20.Text = summary.DayCount;

            layoutControlItemTotalOrderValue.Text = summary.TotalOrderValue;
            layoutControlItemReorderItems.Text = summary.ReorderItems;
            layoutControlItemCriticalItems.Text = summary.CriticalItems;
        }


        /// <summary>
        /// Colours rows by the rules of the forecast type. The type is read from the combo's
        /// current text at paint time, so the rules follow whatever type is selected when the row
        /// is drawn.
        /// </summary>
        private void View_RowStyle(object sender, RowStyleEventArgs e)
        {
            var view = sender as GridView;
            // Negative handles are not data rows, so they keep default styling.
            if (view == null || e.RowHandle < 0)
                return;

            string mode = CmbForecastType.Text;
            if (mode == ItemSelectionOption)
            {
                string status = Convert.ToString(view.GetRowCellValue(e.RowHandle, ColStatusIcon));
                int rank = ToInt(view.GetRowCellValue(e.RowHandle, ColRowStatus));
                // The critical check comes first and wins. A row with the reorder status but rank
                // 1 is painted with the critical colours.
                if (status == StockStatusCritical || rank == 1)
                {
                    e.Appearance.BackColor = Color.MistyRose;
                    e.Appearance.ForeColor = Color.DarkRed;
                    return;
                }
                if (status == StockStatusReorder || rank == 2)
                {
                    e.Appearance.BackColor = Color.LightGoldenrodYellow;
                    e.Appearance.ForeColor = Color.DarkGoldenrod;
                }
                // Returns so that item-selection rows never reach the rules for the other types.
                return;
            }

            if (mode == ChartOrderOption)
            {
                // Convert.ToString turns a null cell into an empty string, which matches neither
                // status, so the row keeps the default background.
                string orderStatus = Convert.ToString(view.GetRowCellValue(e.RowHandle, ColReorderStatus));
                if (orderStatus == ReorderStatusOk)
                    e.Appearance.BackColor = Color.Honeydew;
                else if (orderStatus == ReorderStatusUrgent)
                    e.Appearance.BackColor = Color.MistyRose;
                return;
            }

            if (mode == ChartForecastOption)
            {
                // The trend text is read from the ColReorderPoint column. Null becomes an empty
                // string, so StartsWith is called on a non-null value.
                string trend = Convert.ToString(view.GetRowCellValue(e.RowHandle, MyGeneral_Lib.ColReorderPoint));
                if (trend.StartsWith(PositiveStatusPrefix))
                    e.Appearance.BackColor = Color.Honeydew;
                else if (trend.StartsWith(NegativeStatusPrefix))
                    e.Appearance.BackColor = Color.LavenderBlush;
            }
        }

        /// <summary>
        /// Builds the summary values from the result table, the kind resolved from the mode, the
        /// dates read again from the pickers (which stay disabled during a load) and the currency
        /// from _meta.
        /// </summary>
        private void PopulateSummaryPanel(DataTable dtForecast, string mode)
        {
            var summary = BuildSummary(
                dtForecast,
                ResolveKind(mode),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                _meta.BaseCurrencyDisplay);

            ApplySummary(summary);
        }

        /// <summary>
        /// Copies each prepared string into its label. No formatting happens here.
        /// </summary>
        private void ApplySummary(ForecastSummary summary)
        {
            LblTotalForecast.Text = summary.TotalForecast;
            LblTotalHistorical.Text = summary.TotalHistorical;
            LblGrowthRate.Text = summary.GrowthRate;
            LblAvgConfidence.Text = summary.AvgConfidence;
            LblItemCount.Text = summary.ItemCount;
            LblAvgDaily.Text = summary.AvgDaily;
            LblMaxDaily.Text = summary.MaxDaily;
            LblMinDaily.Text = summary.MinDaily;
            LblDayCount.Text = summary.DayCount;
            LblCriticalItems.Text = summary.CriticalItems;
            LblReorderItems.Text = summary.ReorderItems;
            LblTotalOrderValue.Text = summary.TotalOrderValue;
        }

        /// <summary>
        /// Resets every value label to the empty-summary texts, using the currency currently held
        /// in _meta.
        /// </summary>
        private void ShowEmptySummary()
        {
            ApplySummary(EmptySummary(_meta.BaseCurrencyDisplay));
        }

        /// <summary>
        /// Builds the filter line for the printed report. Store, category and item appear only when
        /// their EditValue is a boxed int. Type and history always appear, and currency appears
        /// when _meta has one. With only a store chosen, the result reads: store, type and history
        /// parts joined by "  |  ".
        /// </summary>
        private string BuildReportFilterSummary()
        {
            var parts = new List<string>();
            if (LkpStore.EditValue is int)
                parts.Add(MelroliaGeneral_Lib.More.LblStore + LkpStore.Text);
            if (LkpCategory.EditValue is int)
                parts.Add(MelroliaGeneral_Lib.More.LblCategory + LkpCategory.Text);
            if (LkpItem.EditValue is int)
                parts.Add(MelroliaGeneral_Lib.More.LblItem + LkpItem.Text);
            parts.Add(MelroliaGeneral_Lib.More.LblType + CmbForecastType.Text);
            // The spin's decimal value is appended directly, for example 12 followed by the month
            // word.
            parts.Add(MelroliaGeneral_Lib.More.LblHistory + SpinHistoryMonths.Value + " شهر");
            if (!string.IsNullOrWhiteSpace(_meta.BaseCurrencyDisplay))
                parts.Add(MelroliaGeneral_Lib.LblAmountCurrency + _meta.BaseCurrencyDisplay);
            return string.Join("  |  ", parts);
        }

        /// <summary>
        /// Delegates to _meta, so the note matches the metadata of the last load.
        /// </summary>
        private string BuildFooterNote()
        {
            return _meta.BuildFooterNote();
        }

        /// <summary>
        /// Prints the grid as it stands. The title, dates and filter line are read from the
        /// controls at click time, not from the values used for the last load.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.PrintFromGrid(
                this,
                GcForecast,
                MelroliaGeneral_Lib.Rpn.RptOpsSalesForecast,
                MelroliaGeneral_Lib.More.LblForecastTitle + CmbForecastType.Text,
                BuildReportFilterSummary(),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                footerNote: BuildFooterNote(),
                baseCurrencyName: _meta.BaseCurrencyDisplay);
        }

        /// <summary>
        /// Same inputs as printing, sent to the PDF export helper instead.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.ExportPdfFromGrid(
                this,
                GcForecast,
                MelroliaGeneral_Lib.Rpn.RptOpsSalesForecast,
                MelroliaGeneral_Lib.More.LblForecastTitle + CmbForecastType.Text,
                BuildReportFilterSummary(),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                footerNote: BuildFooterNote(),
                baseCurrencyName: _meta.BaseCurrencyDisplay);
        }

        /// <summary>
        /// An async void handler. The catch keeps exceptions thrown outside LoadForecastAsync's own
        /// try block from reaching the message loop, and reports them through the UI guard.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try { await LoadForecastAsync(); }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MelroliaGeneral_Lib.MessageTitle, this.Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The item-selection type ignores history length, so both history controls are disabled
        /// for it. LkpItem stays enabled for every type.
        /// </summary>
        private void CmbForecastType_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool isItemSelection = CmbForecastType.Text == ItemSelectionOption;
            SpinHistoryMonths.Enabled = !isItemSelection;
            CmbHistoryPeriod.Enabled = !isItemSelection;
            LkpItem.Enabled = true;
        }

        /// <summary>
        /// Toggles every input together. The history controls are re-enabled only when the type is
        /// not item selection, which keeps the rule set in CmbForecastType_SelectedIndexChanged.
        /// </summary>
        private void SetReportInputsEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
            LkpStore.Enabled = enabled;
            LkpCategory.Enabled = enabled;
            LkpItem.Enabled = enabled;
            TxtSearch.Enabled = enabled;
            CmbForecastType.Enabled = enabled;
            CmbHistoryPeriod.Enabled = enabled && CmbForecastType.Text != ItemSelectionOption;
            SpinHistoryMonths.Enabled = enabled && CmbForecastType.Text != ItemSelectionOption;
        }

        /// <summary>
        /// Null or DBNull becomes 0, so a missing rank matches neither 1 nor 2 in View_RowStyle.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Null or DBNull becomes null, which is passed on as no selection. Any other value goes
        /// through Convert.ToInt32.
        /// </summary>
        private static int? ToNullableInt(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            return Convert.ToInt32(value);
        }

        #endregion

    }
}
