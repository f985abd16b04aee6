/*
 * Builds a receivables aging report screen. The user picks an as-of date, a cost center, an
 * account category and three day boundaries, and a background task fills a DataTable that the grid
 * shows with one money column per aging bucket. ConfigAnalytics rebuilds the grid columns after
 * each load and each layout toggle; the bucket field names are formatted from the current spinner
 * values, so a column fills only where the loaded table has a column of the same name. The diwan
 * checkbox swaps the user's boundaries for date-derived ones, remembers the user's values so it
 * can restore them, and groups rows by account. A load runs under a cancellation source and an
 * overlay, and controls stay disabled until the finally block re-enables them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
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
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    public class RptKashefAamarAlDeoun : XtraForm
    {
        /// <summary>
        /// Supplies the cost center lookup table, which the Load handler extends with an
        /// all-branches row before binding.
        /// </summary>
        private readonly CostCenter xCostCenter = new CostCenter();
        private readonly AccountCategory xAccountCategory = new AccountCategory();
        /// <summary>
        /// Cost center used by the next load; it is 0 for all branches and is kept in step with
        /// LkpCostCenters by the EditValueChanged handler.
        /// </summary>
        private int _selectedCenterId;
        /// <summary>
        /// Cancellation source of the latest load; a new load and form closing both cancel it.
        /// </summary>
        private CancellationTokenSource _cts;
        private IOverlaySplashScreenHandle _overlay;

        private CheckEdit _chkDiwanLayout;
        /// <summary>
        /// True while the spinners hold diwan values and the _customBucket fields hold the user's
        /// own values waiting to be restored.
        /// </summary>
        private bool _diwanBucketsApplied;
        private decimal _customBucket1;
        private decimal _customBucket2;
        private decimal _customBucket3;

        /// <summary>
        /// InitializeComponent must run first, because CreateDiwanLayoutCheck adds its checkbox to
        /// layoutControl1 and layoutControlGroup1. ConfigAnalytics then builds the empty grid
        /// columns from the designer's bucket values of 30, 60 and 90.
        /// </summary>
        public RptKashefAamarAlDeoun()
        {
            InitializeComponent();
            CreateDiwanLayoutCheck();
            ConfigAnalytics();
            MelroliaReportDateGuard.ApplyDefaultRange(null, TxtAsOf, 0, null);
        }

        public bool IsDiwanLayout => _chkDiwanLayout != null && _chkDiwanLayout.Checked;

        public void ApplyDiwanLayout(bool enabled)
        {
            if (_chkDiwanLayout != null)
                _chkDiwanLayout.Checked = enabled;
        }

        /// <summary>
        /// The checkbox is created in code rather than in InitializeComponent, so it is added to
        /// the layout control and group by hand.
        /// </summary>
        private void CreateDiwanLayoutCheck()
        {
            _chkDiwanLayout = new CheckEdit
            {
                Name = UiStrings.ChkDiwanLayout(),
                RightToLeft = RightToLeft.Yes
            };
            _chkDiwanLayout.Properties.Caption = UiStrings.CaptureDiwanLayout();
            _chkDiwanLayout.Properties.Appearance.Font =
                new Font(UiStrings.DefaultFontFamily(), 9f);
            _chkDiwanLayout.Properties.Appearance.Options.UseFont = true;
            _chkDiwanLayout.StyleController = layoutControl1;
            layoutControl1.Controls.Add(_chkDiwanLayout);

            LayoutControlItem item = layoutControlGroup1.AddItem(string.Empty, _chkDiwanLayout);
            item.Name = UiStrings.XabchkDiwanLayout();
            item.TextVisible = false;

            // Buckets are applied before the columns are rebuilt, so the new captions and field
            // names use the values that were just switched in.
            _chkDiwanLayout.CheckedChanged += (s, e) =>
            {
                ApplyDiwanBucketsAndLayout();
                ConfigAnalytics();
            };
        }

        /// <summary>
        /// Switches the three spinners between the user's boundaries and the diwan boundaries for
        /// the as-of date, and then locks or unlocks them.
        /// </summary>
        private void ApplyDiwanBucketsAndLayout()
        {
            if (IsDiwanLayout)
            {
                // The user's values are saved only on the first switch into diwan mode. Later
                // calls while diwan is on would otherwise save diwan values over them.
                if (!_diwanBucketsApplied)
                {
                    _customBucket1 = Convert.ToDecimal(SpnBucket1.Value);
                    _customBucket2 = Convert.ToDecimal(SpnBucket2.Value);
                    _customBucket3 = Convert.ToDecimal(SpnBucket3.Value);
                    _diwanBucketsApplied = true;
                }

                // The diwan boundaries depend on the as-of date, so they are fetched again on
                // every call and not cached.
                DiwanAgingLayout.GetBuckets(TxtAsOf.DateTime.Date, out int b1, out int b2, out int b3);
                SpnBucket1.EditValue = (decimal)b1;
                SpnBucket2.EditValue = (decimal)b2;
                SpnBucket3.EditValue = (decimal)b3;
            }
            else if (_diwanBucketsApplied)
            {
                SpnBucket1.EditValue = _customBucket1;
                SpnBucket2.EditValue = _customBucket2;
                SpnBucket3.EditValue = _customBucket3;
                _diwanBucketsApplied = false;
            }

            // Using BtnLoad.Enabled as the "not busy" flag keeps the spinners locked during a load
            // even if the checkbox changes.
            bool enableBuckets = !IsDiwanLayout && BtnLoad.Enabled;
            SpnBucket1.Enabled = enableBuckets;
            SpnBucket2.Enabled = enableBuckets;
            SpnBucket3.Enabled = enableBuckets;
        }

        /// <summary>
        /// Fills both lookups and selects the all-branches entry so that the first load covers
        /// every cost center.
        /// </summary>
        private void RptKashefAamarAlDeoun_Load(object sender, EventArgs e)
        {
            // Despite its name, this call fills the account category lookup; the cost center table
            // is fetched on the next line.
            LoadLkpCostCenters();
            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // The row for id 0 is added only when the table has none, so a reload never
                // duplicates it. It goes in at index 0 so it heads the list.
                if (!xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r =>
                        Convert.ToInt32(r[UiStrings.CostCenterId()]) == 0))
                {
                    DataRow row = xCostCenter.Dt_Get_Lkp.NewRow();
                    row[UiStrings.CostCenterId()] = 0;
                    row[UiStrings.CostCenterNameA()] = UiStrings.LabelAllBranches();
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains(UiStrings.CenterParentId()))
                        row[UiStrings.CenterParentId()] = DBNull.Value;
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(row, 0);
                }
            }

            BindGridLookUp(LkpCostCenters, xCostCenter.Dt_Get_Lkp,
                UiStrings.CostCenterNameA(), UiStrings.CostCenterId());
            LkpCostCenters.EditValue = 0;
            // The handler is attached after EditValue is set to 0, so that first assignment does
            // not fire it; _selectedCenterId already defaults to 0. A null or non-integer value
            // also maps to 0, the all-branches id.
            LkpCostCenters.EditValueChanged += (s, ev) =>
            {
                _selectedCenterId = 0;
                if (LkpCostCenters.EditValue != null
                    && int.TryParse(LkpCostCenters.EditValue.ToString(), out int id))
                    _selectedCenterId = id;
            };
        }

        /// <summary>
        /// Binds a grid lookup and hides the key column unless that column is also the display
        /// column. Headers, indicator and footer are turned off so that only the names show.
        /// </summary>
        private static void BindGridLookUp(
            GridLookUpEdit lookUp, DataTable table, string displayMember, string valueMember)
        {
            lookUp.Properties.DataSource = table;
            lookUp.Properties.DisplayMember = displayMember;
            lookUp.Properties.ValueMember = valueMember;
            lookUp.Properties.PopulateViewColumns();
            GridView view = lookUp.Properties.View;
            if (view != null)
            {
                if (displayMember != valueMember && view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                view.OptionsView.ShowColumnHeaders = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowFooter = false;
            }
        }

        /// <summary>
        /// Hides the id, parent and report-type columns so that the popup lists only category
        /// names.
        /// </summary>
        private void LoadLkpCostCenters()
        {
            xAccountCategory.Data_Get_Lkp();
            LkpAccountCat.Properties.DataSource = xAccountCategory.Dt_Get_Lkp;
            LkpAccountCat.Properties.DisplayMember = UiStrings.CategoryName();
            LkpAccountCat.Properties.ValueMember = UiStrings.XCategoryXId();
            LkpAccountCat.Properties.PopulateColumns();

            if (LkpAccountCat.Properties.Columns[UiStrings.XCategoryXId()] != null)
                LkpAccountCat.Properties.Columns[UiStrings.XCategoryXId()].Visible = false;
            if (LkpAccountCat.Properties.Columns[UiStrings.FatherId()] != null)
                LkpAccountCat.Properties.Columns[UiStrings.FatherId()].Visible = false;
            if (LkpAccountCat.Properties.Columns[UiStrings.ReportType()] != null)
                LkpAccountCat.Properties.Columns[UiStrings.ReportType()].Visible = false;
        }

        /// <summary>
        /// Rebuilds every grid column from scratch using the current spinner values and the diwan
        /// flag. It runs from the constructor, from the checkbox, and after each load.
        /// </summary>
        private void ConfigAnalytics()
        {
            GridView view = Gc.MainView as GridView;
            if (view == null) return;

            int cnt = Convert.ToInt32(SpnBucket1.Value);
            int cnt1 = Convert.ToInt32(SpnBucket2.Value);
            int cnt2 = Convert.ToInt32(SpnBucket3.Value);
            bool diwan = IsDiwanLayout;
            // With boundaries 30, 60 and 90, the four bucket field names are formatted from 30; 31
            // and 60; 61 and 90; and 91.
            string lblMm = string.Format(UiStrings.LabelTitleBeforeAmount(), cnt);
            string lblMid1 = string.Format(UiStrings.LabelTitleMidPeriod(), cnt + 1, cnt1);
            string lblMid2 = string.Format(UiStrings.LabelTitleMidPeriod(), cnt1 + 1, cnt2);
            string lblMid3 = string.Format(UiStrings.LabelTitleOverAgingDays(), cnt2 + 1);

            view.BeginUpdate();
            view.GroupSummary.Clear();
            view.Columns.Clear();

            GridColumn col_idx = view.Columns.AddVisible(UiStrings.No(), UiStrings.NoHeader());
            col_idx.UnboundType = UnboundColumnType.Integer;
            col_idx.Width = 50;
            // The row number comes from the row's position in the data source, plus one, rather
            // than from the table.
            view.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == col_idx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            view.Columns.AddVisible(UiStrings.Code(), UiStrings.CodeColumn()).Width = 110;
            view.Columns.AddVisible(UiStrings.SubaccountName(), UiStrings.SubLedgeNameColumn()).Width = 220;
            view.Columns.AddVisible(UiStrings.NetBalance(), UiStrings.Sell_Net_AmountPrint()).Width = 110;

            // Diwan mode puts the last bucket field first and uses fixed captions. The other mode
            // captions each column with its day range.
            if (diwan)
            {
                view.Columns.AddVisible(lblMid3, UiStrings.SumBefore()).Width = 110;
                view.Columns.AddVisible(lblMm, UiStrings.SumMidPeriod1()).Width = 110;
                view.Columns.AddVisible(lblMid1, UiStrings.SumMidPeriod2()).Width = 130;
                view.Columns.AddVisible(lblMid2, UiStrings.SumOverAging()).Width = 130;
            }
            else
            {
                view.Columns.AddVisible(lblMm, string.Format(UiStrings.LabelBeforeAmount(), cnt)).Width = 110;
                view.Columns.AddVisible(lblMid1, string.Format(UiStrings.LabelAgingBucket(), cnt + 1, cnt1)).Width = 110;
                view.Columns.AddVisible(lblMid2, string.Format(UiStrings.LabelAgingBucket(), cnt1 + 1, cnt2)).Width = 110;
                view.Columns.AddVisible(lblMid3, string.Format(UiStrings.LabelOverAgingDays(), cnt2)).Width = 120;
            }

            view.Columns.AddVisible(UiStrings.SpecificCeilingLimit(),
                diwan ? UiStrings.DiwanColCeilingShort() : UiStrings.LimitSpecific()).Width = 110;
            view.Columns.AddVisible(UiStrings.DebitTotalsPart(),
                UiStrings.DebitTotalsCol()).Width = 130;
            view.Columns.AddVisible(UiStrings.MaintenanceCostColumn(),
                UiStrings.MaintenanceColumn()).Width = 120;

            // These field names take numeric formatting and footer sums. The bucket names change
            // with the spinners, so this list is rebuilt on each call.
            string[] moneyCols =
            {
                UiStrings.NetBalance(),
                lblMm,
                lblMid1,
                lblMid2,
                lblMid3,
                UiStrings.SpecificCeilingLimit(),
                UiStrings.DebitTotalsPart(),
                UiStrings.MaintenanceCostColumn()
            };
            foreach (string fn in moneyCols)
            {
                GridColumn col = view.Columns[fn];
                if (col != null)
                {
                    col.DisplayFormat.FormatType = FormatType.Numeric;
                    col.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                    col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                    col.Summary.Clear();
                    col.Summary.Add(SummaryItemType.Sum, fn, UiStrings.TotalFormat() + MelroliaMoneyPrint.BaseColumnFormat + UiStrings.EndTotalFormat());
                }
            }

            // Diwan mode groups rows by the account name field and repeats each money sum in an
            // always-visible group footer.
            if (diwan)
            {
                view.Columns.AddVisible(UiStrings.AccountNameField(), UiStrings.AccountBlockHeader()).GroupIndex = 0;
                foreach (string fn in moneyCols)
                {
                    GridColumn col = view.Columns[fn];
                    if (col != null)
                        view.GroupSummary.Add(new GridGroupSummaryItem(
                            SummaryItemType.Sum, fn, col, UiStrings.TotalFormat() + MelroliaMoneyPrint.BaseColumnFormat + UiStrings.EndTotalFormat()));
                }

                view.OptionsView.GroupFooterShowMode = GroupFooterShowMode.VisibleAlways;
                view.ExpandAllGroups();
            }

            view.Appearance.HeaderPanel.Font = new Font(view.Appearance.HeaderPanel.Font, FontStyle.Bold);
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ColumnAutoWidth = false;
            view.EndUpdate();
        }

        /// <summary>
        /// Reads every input on the UI thread, runs the aging build on a worker thread, and then
        /// binds the result and rebuilds the columns to match the bucket values used.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                // Refreshes the diwan boundaries in case the as-of date changed after the checkbox
                // was ticked.
                if (IsDiwanLayout)
                    ApplyDiwanBucketsAndLayout();

                int b1 = Convert.ToInt32(SpnBucket1.Value);
                int b2 = Convert.ToInt32(SpnBucket2.Value);
                int b3 = Convert.ToInt32(SpnBucket3.Value);
                DateTime asOf = TxtAsOf.DateTime.Date;

                // A load that is still running is cancelled before it is replaced. Its token is
                // checked only when the background work starts.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                CancellationToken ct = _cts.Token;
                // False disables the inputs and buttons; the finally block passes true to enable
                // them again.
                SetUiBusy(false);
                _overlay = SplashScreenManager.ShowOverlayForm(Gc);

                DataTable dt = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    KashfHisab kh = new KashfHisab
                    {
                        IncludeChildren = false, CurrentCostCenterID = _selectedCenterId
                    };
                    // A category value is split on commas into ids; any part that is not an
                    // integer throws, and the general catch below reports it.
                    if (!string.IsNullOrEmpty(LkpAccountCat.EditValue?.ToString()))
                    {
                        kh.AR_CategoryIds = LkpAccountCat.EditValue.ToString()
                            .Split(',')
                            .Select(int.Parse)
                            .ToArray();
                    }

                    kh.Build_Aging(asOf, b1, b2, b3);
                    // Adds a grouping column to the aging table keyed on the code column.
                    DiwanAgingLayout.AddGuideGroupColumn(
                        kh.Dt_Aging,
                        DiwanAgingLayout.ReceivableGroupLines(),
                        UiStrings.Code());
                    return kh.Dt_Aging;
                }, ct);

                // Columns are rebuilt after binding so that their field names match the bucket
                // values this table was built with.
                Gc.DataSource = dt;
                ConfigAnalytics();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Reporting,
                    UiStrings.AccountStatementAnalytics(), Name,
                    null, UiStrings.CorrelationOpenForm(),
                    null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    UiStrings.MsgLoadingError(),
                    UiStrings.WarningCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The overlay is closed and the controls re-enabled on every path, including
                // cancellation and failure.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUiBusy(true);
            }
        }

        /// <summary>
        /// True enables all inputs and buttons; the bucket spinners stay locked in diwan mode
        /// whatever the value.
        /// </summary>
        private void SetUiBusy(bool busy)
        {
            bool on = busy;
            BtnLoad.Enabled = on;
            BtnPrint.Enabled = on;
            BtnExport.Enabled = on;
            TxtAsOf.Enabled = on;
            LkpAccountCat.Enabled = on;
            SpnBucket1.Enabled = on && !IsDiwanLayout;
            SpnBucket2.Enabled = on && !IsDiwanLayout;
            SpnBucket3.Enabled = on && !IsDiwanLayout;
            if (_chkDiwanLayout != null)
                _chkDiwanLayout.Enabled = on;
        }

        /// <summary>
        /// LoadDataAsync handles its own cancellation and errors; this catch reports anything that
        /// still escapes the async void handler.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.ReportTitleAccountAging(), Name);
            }
        }

        /// <summary>
        /// Prints the grid with a title and caption chosen by the layout; the as-of date is passed
        /// as both the start and the end date.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            bool diwan = IsDiwanLayout;
            ClsMain.Instance.ShowGeneralReport(
                diwan ? UiStrings.DiwanAgingReportTitle() : UiStrings.ReportTitleAccountAging(),
                diwan ? UiStrings.DiwanAgingReportCaption() + MelroliaFormats.FormatDate(TxtAsOf.DateTime)
                      : UiStrings.ReportTitleAsOf() + MelroliaFormats.FormatDate(TxtAsOf.DateTime),
                TxtAsOf.DateTime, TxtAsOf.DateTime, Gc,
                null, null, null, null, null, Name, this);
        }

        /// <summary>
        /// Exports the grid under the form's caption using the analytical template.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            ClsMain.Instance.ExportToExel(
                this.Text, Gc, this,
                pdfTemplate: MelroliaPrintTemplate.Analytical,
                formats: MelroliaExportFormats.Grid
                );
        }

        /// <summary>
        /// Cancels any pending load so that its background work stops if it has not yet begun.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private DateEdit TxtAsOf;
        private LayoutControlItem layoutControlItem1;
        private SimpleButton BtnLoad;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutControlItem6;
        /// <summary>
        /// Grid whose main view Gv ConfigAnalytics rebuilds; the print and export buttons pass it
        /// on.
        /// </summary>
        private GridControl Gc;
        private GridView Gv;
        private LayoutControlItem layoutControlItem7;
        private SimpleButton BtnPrint;
        private LayoutControlItem layoutControlItem8;
        private LookUpEdit LkpAccountCat;
        private SpinEdit SpnBucket1;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem4;
        private SpinEdit SpnBucket2;
        private SpinEdit SpnBucket3;
        private LayoutControlItem layoutControlItem3;
        private LayoutControlItem layoutControlItem2;
        private SimpleButton BtnExport;
        private LayoutControlItem layoutControlItem9;
        private GridLookUpEdit LkpCostCenters;
        private GridView gridView11;
        private LayoutControlItem layoutControlItem13;

        /// <summary>
        /// Sets up the filter row, buttons and grid. The bucket spinners start at 30, 60 and 90.
        /// LkpCostCenters uses gridView11 as its popup view, which BindGridLookUp configures, and
        /// pressing Enter triggers BtnLoad.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new LayoutControl();
            this.BtnExport = new SimpleButton();
            this.BtnPrint = new SimpleButton();
            this.Gc = new GridControl();
            this.Gv = new GridView();
            this.TxtAsOf = new DateEdit();
            this.BtnLoad = new SimpleButton();
            this.LkpAccountCat = new LookUpEdit();
            this.SpnBucket1 = new SpinEdit();
            this.SpnBucket2 = new SpinEdit();
            this.SpnBucket3 = new SpinEdit();
            this.LkpCostCenters = new GridLookUpEdit();
            this.gridView11 = new GridView();
            this.Root = new LayoutControlGroup();
            this.layoutControlGroup1 = new LayoutControlGroup();
            this.layoutControlItem1 = new LayoutControlItem();
            this.layoutControlItem6 = new LayoutControlItem();
            this.layoutControlItem8 = new LayoutControlItem();
            this.layoutControlItem4 = new LayoutControlItem();
            this.layoutControlItem5 = new LayoutControlItem();
            this.layoutControlItem2 = new LayoutControlItem();
            this.layoutControlItem3 = new LayoutControlItem();
            this.layoutControlItem9 = new LayoutControlItem();
            this.layoutControlItem13 = new LayoutControlItem();
            this.layoutControlItem7 = new LayoutControlItem();
            ((ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)(this.Gc)).BeginInit();
            ((ISupportInitialize)(this.Gv)).BeginInit();
            ((ISupportInitialize)(this.TxtAsOf.Properties)).BeginInit();
            ((ISupportInitialize)(this.TxtAsOf.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(this.LkpAccountCat.Properties)).BeginInit();
            ((ISupportInitialize)(this.SpnBucket1.Properties)).BeginInit();
            ((ISupportInitialize)(this.SpnBucket2.Properties)).BeginInit();
            ((ISupportInitialize)(this.SpnBucket3.Properties)).BeginInit();
            ((ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
            ((ISupportInitialize)(this.gridView11)).BeginInit();
            ((ISupportInitialize)(this.Root)).BeginInit();
            ((ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtAsOf);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.LkpAccountCat);
            this.layoutControl1.Controls.Add(this.SpnBucket1);
            this.layoutControl1.Controls.Add(this.SpnBucket2);
            this.layoutControl1.Controls.Add(this.SpnBucket3);
            this.layoutControl1.Controls.Add(this.LkpCostCenters);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new Point(0, 0);
            this.layoutControl1.Name = UiStrings.LayoutControl1();
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = UiStrings.LayoutControl1();
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new Point(22, 88);
            this.BtnExport.Name = UiStrings.BtnExportName();
            this.BtnExport.Size = new Size(291, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 31;
            this.BtnExport.Text = UiStrings.ExportCaption();
            this.BtnExport.Click += new EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new Point(319, 88);
            this.BtnPrint.Name = UiStrings.BtnPrintName();
            this.BtnPrint.Size = new Size(337, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 7;
            this.BtnPrint.Text = UiStrings.PrintCaption();
            this.BtnPrint.Click += new EventHandler(this.BtnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new Point(18, 152);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = UiStrings.GcName();
            this.Gc.Size = new Size(967, 583);
            this.Gc.TabIndex = 8;
            this.Gc.ViewCollection.AddRange(new BaseView[] { this.Gv });
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = UiStrings.GvName();
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtAsOf
            // 
            this.TxtAsOf.EditValue = null;
            this.TxtAsOf.Location = new Point(22, 44);
            this.TxtAsOf.Name = UiStrings.TxtAsOfName();
            this.TxtAsOf.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.TxtAsOf.Properties.Appearance.Options.UseFont = true;
            this.TxtAsOf.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.TxtAsOf.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.TxtAsOf.Size = new Size(72, 38);
            this.TxtAsOf.StyleController = this.layoutControl1;
            this.TxtAsOf.TabIndex = 2;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new Point(662, 88);
            this.BtnLoad.Name = UiStrings.BtnLoadName();
            this.BtnLoad.Size = new Size(319, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 6;
            this.BtnLoad.Text = UiStrings.LoadCaption();
            this.BtnLoad.Click += new EventHandler(this.BtnLoad_Click);
            // 
            // LkpAccountCat
            // 
            this.LkpAccountCat.Location = new Point(859, 44);
            this.LkpAccountCat.Name = UiStrings.LkpAccountCatName();
            this.LkpAccountCat.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.LkpAccountCat.Properties.Appearance.Options.UseFont = true;
            this.LkpAccountCat.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.LkpAccountCat.Properties.NullText = UiStrings.EmptyValueText();
            this.LkpAccountCat.Size = new Size(67, 38);
            this.LkpAccountCat.StyleController = this.layoutControl1;
            this.LkpAccountCat.TabIndex = 0;
            // 
            // SpnBucket1
            // 
            this.SpnBucket1.EditValue = new decimal(new int[] { 30, 0, 0, 0 });
            this.SpnBucket1.Location = new Point(542, 44);
            this.SpnBucket1.Name = UiStrings.SpnBucket1Name();
            this.SpnBucket1.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.SpnBucket1.Properties.Appearance.Options.UseFont = true;
            this.SpnBucket1.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnBucket1.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.SpnBucket1.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.SpnBucket1.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.SpnBucket1.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Default;
            this.SpnBucket1.Properties.NullText = UiStrings.SpnNullText();
            this.SpnBucket1.Size = new Size(70, 38);
            this.SpnBucket1.StyleController = this.layoutControl1;
            this.SpnBucket1.TabIndex = 3;
            // 
            // SpnBucket2
            // 
            this.SpnBucket2.EditValue = new decimal(new int[] { 60, 0, 0, 0 });
            this.SpnBucket2.Location = new Point(374, 44);
            this.SpnBucket2.Name = UiStrings.SpnBucket2Name();
            this.SpnBucket2.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.SpnBucket2.Properties.Appearance.Options.UseFont = true;
            this.SpnBucket2.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnBucket2.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.SpnBucket2.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.SpnBucket2.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.SpnBucket2.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Default;
            this.SpnBucket2.Size = new Size(98, 38);
            this.SpnBucket2.StyleController = this.layoutControl1;
            this.SpnBucket2.TabIndex = 4;
            // 
            // SpnBucket3
            // 
            this.SpnBucket3.EditValue = new decimal(new int[] { 90, 0, 0, 0 });
            this.SpnBucket3.Location = new Point(209, 44);
            this.SpnBucket3.Name = UiStrings.SpnBucket3Name();
            this.SpnBucket3.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.SpnBucket3.Properties.Appearance.Options.UseFont = true;
            this.SpnBucket3.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnBucket3.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.SpnBucket3.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.SpnBucket3.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.SpnBucket3.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Default;
            this.SpnBucket3.Size = new Size(97, 38);
            this.SpnBucket3.StyleController = this.layoutControl1;
            this.SpnBucket3.TabIndex = 5;
            // 
            // LkpCostCenters
            // 
            this.LkpCostCenters.Location = new Point(677, 44);
            this.LkpCostCenters.Name = UiStrings.LkpCostCentersName();
            this.LkpCostCenters.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenters.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.LkpCostCenters.Properties.NullText = UiStrings.EmptyValueText();
            this.LkpCostCenters.Properties.PopupSizeable = false;
            this.LkpCostCenters.Properties.PopupView = this.gridView11;
            this.LkpCostCenters.Size = new Size(67, 38);
            this.LkpCostCenters.StyleController = this.layoutControl1;
            this.LkpCostCenters.TabIndex = 7;
            // 
            // gridView11
            // 
            this.gridView11.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            this.gridView11.Name = UiStrings.GridView11Name();
            this.gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new BaseLayoutItem[] {
                this.layoutControlGroup1,
                this.layoutControlItem7});
            this.Root.Name = UiStrings.RootName();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new Size(1003, 753);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.GroupStyle = GroupStyle.Title;
            this.layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] {
                this.layoutControlItem1,
                this.layoutControlItem6,
                this.layoutControlItem8,
                this.layoutControlItem4,
                this.layoutControlItem5,
                this.layoutControlItem2,
                this.layoutControlItem3,
                this.layoutControlItem9,
                this.layoutControlItem13});
            this.layoutControlGroup1.Location = new Point(0, 0);
            this.layoutControlGroup1.Name = UiStrings.LayoutControlGroup1Name();
            this.layoutControlGroup1.Size = new Size(997, 134);
            this.layoutControlGroup1.Text = UiStrings.FilterGroupCaption();
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem1.Control = this.TxtAsOf;
            this.layoutControlItem1.Location = new Point(0, 0);
            this.layoutControlItem1.Name = UiStrings.LayoutControlItem1Name();
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new Size(187, 44);
            this.layoutControlItem1.Text = UiStrings.AsOfCaption();
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new Point(640, 44);
            this.layoutControlItem6.Name = UiStrings.LayoutControlItem6Name();
            this.layoutControlItem6.Size = new Size(325, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new Point(297, 44);
            this.layoutControlItem8.Name = UiStrings.LayoutControlItem8Name();
            this.layoutControlItem8.Size = new Size(343, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem4.Control = this.LkpAccountCat;
            this.layoutControlItem4.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem4.CustomizationFormText = UiStrings.LayoutItemCustomizationText();
            this.layoutControlItem4.Location = new Point(837, 0);
            this.layoutControlItem4.Name = UiStrings.LayoutControlItem4Name();
            this.layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem4.Size = new Size(128, 44);
            this.layoutControlItem4.Text = UiStrings.AccountCategoryCaption();
            this.layoutControlItem4.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem4.TextToControlDistance = 5;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.Control = this.SpnBucket1;
            this.layoutControlItem5.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem5.CustomizationFormText = UiStrings.LayoutItemCustomizationText();
            this.layoutControlItem5.Location = new Point(520, 0);
            this.layoutControlItem5.Name = UiStrings.LayoutControlItem5Name();
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem5.Size = new Size(135, 44);
            this.layoutControlItem5.Text = UiStrings.Bucket1Caption();
            this.layoutControlItem5.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem5.TextToControlDistance = 5;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.SpnBucket2;
            this.layoutControlItem2.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem2.CustomizationFormText = UiStrings.LayoutItemCustomizationText();
            this.layoutControlItem2.Location = new Point(352, 0);
            this.layoutControlItem2.Name = UiStrings.LayoutControlItem2Name();
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new Size(168, 44);
            this.layoutControlItem2.Text = UiStrings.Bucket2Caption();
            this.layoutControlItem2.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.Control = this.SpnBucket3;
            this.layoutControlItem3.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = UiStrings.LayoutItemCustomizationText();
            this.layoutControlItem3.Location = new Point(187, 0);
            this.layoutControlItem3.Name = UiStrings.LayoutControlItem3Name();
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem3.Size = new Size(165, 44);
            this.layoutControlItem3.Text = UiStrings.Bucket3Caption();
            this.layoutControlItem3.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem3.TextToControlDistance = 5;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.BtnExport;
            this.layoutControlItem9.Location = new Point(0, 44);
            this.layoutControlItem9.Name = UiStrings.LayoutControlItem9Name();
            this.layoutControlItem9.Size = new Size(297, 36);
            this.layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            this.layoutControlItem13.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem13.Control = this.LkpCostCenters;
            this.layoutControlItem13.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem13.CustomizationFormText = UiStrings.CostCenterCaption();
            this.layoutControlItem13.Location = new Point(655, 0);
            this.layoutControlItem13.Name = UiStrings.LayoutControlItem13Name();
            this.layoutControlItem13.Size = new Size(182, 44);
            this.layoutControlItem13.Text = UiStrings.CostCenterCaption();
            this.layoutControlItem13.TextAlignMode = TextAlignModeItem.AutoSize;
            this.layoutControlItem13.TextToControlDistance = 16;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new Point(0, 134);
            this.layoutControlItem7.Name = UiStrings.LayoutControlItem7Name();
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new Size(997, 613);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptKashefAamarAlDeoun
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = UiStrings.RptKashefAamarAlDeounName();
            this.RightToLeft = RightToLeft.Yes;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = UiStrings.ReportFormTitle();
            this.Load += new EventHandler(this.RptKashefAamarAlDeoun_Load);
            ((ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)(this.Gc)).EndInit();
            ((ISupportInitialize)(this.Gv)).EndInit();
            ((ISupportInitialize)(this.TxtAsOf.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(this.TxtAsOf.Properties)).EndInit();
            ((ISupportInitialize)(this.LkpAccountCat.Properties)).EndInit();
            ((ISupportInitialize)(this.SpnBucket1.Properties)).EndInit();
            ((ISupportInitialize)(this.SpnBucket2.Properties)).EndInit();
            ((ISupportInitialize)(this.SpnBucket3.Properties)).EndInit();
            ((ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
            ((ISupportInitialize)(this.gridView11)).EndInit();
            ((ISupportInitialize)(this.Root)).EndInit();
            ((ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
