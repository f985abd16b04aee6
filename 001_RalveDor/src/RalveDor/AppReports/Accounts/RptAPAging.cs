/*
 * Shows a payables aging report: an as-of date and three day limits are used to build an aging
 * table on a worker thread, which is bound to a grid whose columns are rebuilt to match those
 * limits. A Diwan toggle swaps the user's limits for ones from DiwanAgingLayout.GetBuckets for the
 * chosen date, reorders the amount columns, and groups rows with per-group sums. Rebuilding the
 * columns depends on the spin editors already holding the limits that the loaded table was built
 * with. While a load is running, the inputs and buttons are disabled and an overlay covers the
 * grid, and closing the form cancels the load.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;

namespace RalveDor.AppReports.Accounts
{
    public class RptAPAging : XtraForm
    {
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Replaced on each load after the previous source is cancelled, and cancelled again on
        /// form closing.
        /// </summary>
        private CancellationTokenSource _cts;
        private CheckEdit _chkDiwanLayout;
        /// <summary>
        /// True while the spin editors hold Diwan limits and the _customBucket fields hold the
        /// user's own limits, which are restored when the toggle is cleared.
        /// </summary>
        private bool _diwanBucketsApplied;
        private decimal _customBucket1;
        private decimal _customBucket2;
        private decimal _customBucket3;

        private System.ComponentModel.IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private DateEdit TxtAsOf;
        private LayoutControlItem layoutControlItem1;
        private SimpleButton BtnLoad;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutControlItem6;
        private GridControl Gc;
        private GridView Gv;
        private LayoutControlItem layoutControlItem7;
        private SimpleButton BtnPrint;
        private LayoutControlItem layoutControlItem8;
        private SpinEdit SpnBucket1;
        private LayoutControlItem layoutControlItem5;
        private SpinEdit SpnBucket2;
        private SpinEdit SpnBucket3;
        private LayoutControlItem layoutControlItem3;
        private LayoutControlItem layoutControlItem2;
        private SimpleButton BtnExport;
        private LayoutControlItem layoutControlItem4;

        public RptAPAging()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the toggle is added to layoutControlGroup1,
            // which only exists after the layout is built.
            BuildDiwanLayoutToggle();
            MelroliaReportDateGuard.ApplyDefaultRange(null, TxtAsOf);
            // Builds the empty grid's columns from the default limits so headers show before any
            // data is loaded.
            InitializeGridCustomizations();
        }

        /// <summary>
        /// Stays false until BuildDiwanLayoutToggle has created the check box, so calls made before
        /// that see the custom layout.
        /// </summary>
        public bool IsDiwanLayout => _chkDiwanLayout != null && _chkDiwanLayout.Checked;

        public void ApplyDiwanLayout(bool enabled)
        {
            if (_chkDiwanLayout != null)
                _chkDiwanLayout.Checked = enabled;
        }

        private void BuildDiwanLayoutToggle()
        {
            _chkDiwanLayout = new CheckEdit
            {
                Name = "ChkDiwanLayout",
                RightToLeft = RightToLeft.Yes
            };
            _chkDiwanLayout.Properties.Caption = "تخطيط ديوان (صندوق + أيام 30/60/90)";
            _chkDiwanLayout.Properties.Appearance.Font = new Font("Tahoma", 9F);
            _chkDiwanLayout.Properties.Appearance.Options.UseFont = true;
            _chkDiwanLayout.StyleController = layoutControl1;
            layoutControl1.Controls.Add(_chkDiwanLayout);

            var item = layoutControlGroup1.AddItem(string.Empty, _chkDiwanLayout);
            item.Name = "LayoutControlItemDiwanLayout";
            item.TextVisible = false;
            // Limits are switched first so that the column rebuild reads the new spin values and
            // the headers match the active layout.
            _chkDiwanLayout.CheckedChanged += (s, e) =>
            {
                ApplyDiwanBucketState();
                InitializeGridCustomizations();
            };
        }

        private void ApplyDiwanBucketState()
        {
            if (IsDiwanLayout)
            {
                // The user's limits are saved only on the first switch into Diwan, so that
                // re-applying Diwan on each load doesn't overwrite them with Diwan values.
                if (!_diwanBucketsApplied)
                {
                    _customBucket1 = Convert.ToDecimal(SpnBucket1.Value);
                    _customBucket2 = Convert.ToDecimal(SpnBucket2.Value);
                    _customBucket3 = Convert.ToDecimal(SpnBucket3.Value);
                    _diwanBucketsApplied = true;
                }

                // Diwan limits depend on the as-of date, so they are recomputed each time this
                // runs rather than cached.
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

            // Reading BtnLoad.Enabled keeps the limits locked while a load is running, even when
            // the toggle changes then.
            bool showCustomBuckets = !IsDiwanLayout && BtnLoad.Enabled;
            SpnBucket1.Enabled = showCustomBuckets;
            SpnBucket2.Enabled = showCustomBuckets;
            SpnBucket3.Enabled = showCustomBuckets;
        }

        private void InitializeGridCustomizations()
        {
            // Does nothing unless the grid's main view is a GridView.
            if (!(Gc.MainView is GridView view))
                return;

            int b1 = Convert.ToInt32(SpnBucket1.Value);
            int b2 = Convert.ToInt32(SpnBucket2.Value);
            int b3 = Convert.ToInt32(SpnBucket3.Value);
            bool diwan = IsDiwanLayout;

            // Column keys come from the limits. With 30/60/90, bin2 is "31_60_" plus AgingColExt,
            // bin3 is "61_90_" plus AgingColExt, bin4 starts "91_", and the custom headers read "≤
            // 30", "31 - 60", "61 - 90" and "> 90".
            string bin1 = string.Format("{0}_{1}", UasStatementMap.AgingColDueMax0, b1);
            string bin2 = string.Format("{0}_{1}_{2}", b1 + 1, b2, UasStatementMap.AgingColExt);
            string bin3 = string.Format("{0}_{1}_{2}", b2 + 1, b3, UasStatementMap.AgingColExt);
            string bin4 = string.Format("{0}_{1}{2}", b3 + 1, UasStatementMap.AgingColPlusSuffix, UasStatementMap.AgingColExt);

            view.BeginUpdate();
            // Clearing columns and group sums first makes every call a full rebuild, so toggling
            // or reloading never stacks duplicate columns or summaries.
            view.GroupSummary.Clear();
            view.Columns.Clear();

            GridColumn cIdx = view.Columns.AddVisible("SrNoAP_", "ت");
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            view.CustomUnboundColumnData += (s, e) =>
            {
                // The row number comes from ListSourceRowIndex, the row's position in the data
                // source starting at 1, not its position on screen, so numbers follow source order
                // when rows are grouped.
                if (ReferenceEquals(e.Column, cIdx) && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            view.Columns.AddVisible("VendorCode", "کد المورد").Width = 110;
            view.Columns.AddVisible("VendorName", "اسم المورد").Width = 220;

            // If all three limits are equal, bin2 and bin3 produce the same key, so bin3 is set
            // through the indexer below, which overwrites the identical entry instead of throwing.
            var headers = new System.Collections.Generic.Dictionary<string, string>
            {
                { bin1, diwan ? "(≤ صفر) متأخر" : $"≤ {b1}" },
                { bin2, diwan ? "غير مستحقة" : $"{b1 + 1} - {b2}" },
                { bin4, diwan ? "غير مستحقة" : $"> {b3}" },
                { UasStatementMap.AgingColDiwanCode, UasStatementMap.AgingHdrDiwanCode },
                { UasStatementMap.AgingColDiwanSummary, diwan ? "العنوان بالتاريخ" : UasStatementMap.AgingHdrDiwanSummary },
                { UasStatementMap.AgingColDiwanDays, UasStatementMap.AgingHdrDiwanDays },
                { UasStatementMap.AgingColDiwanBankMemo, UasStatementMap.AgingHdrDiwanBankMemo },
            };
            headers[bin3] = diwan ? "غير مستحقة" : $"{b2 + 1} - {b3}";

            // Both layouts show the same fields. Diwan puts the over-b3 column straight after the
            // code column, while the custom layout keeps ascending age order.
            string[] columns = diwan
                ? new[]
                {
                    UasStatementMap.AgingColDiwanCode, bin4, bin1, bin2, bin3,
                    UasStatementMap.AgingColDiwanSummary, UasStatementMap.AgingColDiwanDays, UasStatementMap.AgingColDiwanBankMemo,
                }
                : new[]
                {
                    UasStatementMap.AgingColDiwanCode, bin1, bin2, bin3, bin4,
                    UasStatementMap.AgingColDiwanSummary, UasStatementMap.AgingColDiwanDays, UasStatementMap.AgingColDiwanBankMemo,
                };

            foreach (string fld in columns)
            {
                // Every entry in columns has a key in headers, so this lookup doesn't throw.
                GridColumn col = view.Columns.AddVisible(fld, headers[fld]);
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                col.Width = 110;
                col.Summary.Clear();
                // Each column gets its own footer Sum over its own field.
                col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, fld, MelroliaMoneyPrint.FooterSumDisplayFormat);
            }

            if (diwan)
            {
                // Grouping on AgingColDiwanGroup at index 0 creates one group per value of that
                // field, and each group gets a Sum for each amount column.
                view.Columns.AddVisible(UasStatementMap.AgingColDiwanGroup, "").GroupIndex = 0;
                foreach (string fld in columns)
                {
                    GridColumn col = view.Columns[fld];
                    if (col != null)
                        view.GroupSummary.Add(new GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Sum, fld, col, MelroliaMoneyPrint.FooterSumDisplayFormat));
                }
                view.OptionsView.GroupFooterShowMode = GroupFooterShowMode.VisibleAlways;
                view.ExpandAllGroups();
            }

            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ColumnAutoWidth = false;
            
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new System.Drawing.Font(view.Appearance.HeaderPanel.Font, System.Drawing.FontStyle.Bold);
            view.EndUpdate();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                var asOf = TxtAsOf.DateTime.Date;
                // Diwan limits are refreshed for the current date before they are read, so a
                // changed date takes effect without toggling.
                if (IsDiwanLayout)
                    ApplyDiwanBucketState();

                int b1 = Convert.ToInt32(SpnBucket1.Value);
                int b2 = Convert.ToInt32(SpnBucket2.Value);
                int b3 = Convert.ToInt32(SpnBucket3.Value);

                // Cancelling the previous source lets a newer load replace an older one. The token
                // is passed only to Task.Run.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                SetLoadingState(false);
                _overlay = SplashScreenManager.ShowOverlayForm(Gc);

                var dt = await Task.Run(() =>
                {
                    var income = new KashfHisab();
                    income.Build_AgingAP(asOf, b1, b2, b3);
                    DiwanAgingLayout.AddGuideGroupColumn(
                        income.Dt_APAging,
                        UasStatementMap.Disclosures.PayableLines,
                        "VendorCode");
                    return income.Dt_APAging;
                }, _cts.Token).ConfigureAwait(true);

                Gc.DataSource = dt;
                // The columns are rebuilt after binding, using the same b1..b3 values that
                // produced the table's column keys.
                InitializeGridCustomizations();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "AP_Aging", Name, null, "Load aging");
                MessageBox.Show("فشل تحميل التقرير. يرجى المحاولة مرة أخرى.", "برمجيات الأفق");
            }
            finally
            {
                // Runs on success, failure or cancellation, so the overlay is closed and the
                // controls are re-enabled in every case.
                if (_overlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_overlay);
                    _overlay = null;
                }
                SetLoadingState(true);
            }
        }

        private void SetLoadingState(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            TxtAsOf.Enabled = enabled;
            // Limits stay locked in Diwan mode even when everything else is re-enabled, which
            // matches the rule in ApplyDiwanBucketState.
            SpnBucket1.Enabled = enabled && !IsDiwanLayout;
            SpnBucket2.Enabled = enabled && !IsDiwanLayout;
            SpnBucket3.Enabled = enabled && !IsDiwanLayout;
            if (_chkDiwanLayout != null)
                _chkDiwanLayout.Enabled = enabled;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels any load still pending so its result isn't used after the form closes.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Exceptions thrown by an async void handler would otherwise reach the message loop.
        /// Anything escaping LoadDataAsync's own handlers, such as an error in its finally block,
        /// is reported here.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "", Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            // The title and criteria depend on the layout, and the as-of date is passed as both
            // the start and the end of the report's date range.
            bool diwan = IsDiwanLayout;
            string title = diwan ? UasStatementMap.ReportAgingAPDiwan : "أعمار الدائنون (AP Aging)";
            string criteria = diwan
                ? $"منظور ديوان (3-2-1) — كشف عمر الحساب {MelroliaFormats.FormatDate(TxtAsOf.DateTime)}"
                : $"حتى: {MelroliaFormats.FormatDate(TxtAsOf.DateTime)}";

            ClsMain.Instance.ShowGeneralReport(
                title,
                criteria,
                TxtAsOf.DateTime,
                TxtAsOf.DateTime,
                Gc,
                null, null, null, null, null,
                this.Name, this);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Exports the grid as currently shown, including its current column layout.
            ClsMain.Instance.ExportToExel(this.Text, Gc, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and their layout. The spin editors start at 30, 60 and 90, and
        /// BtnLoad is the form's AcceptButton, so pressing Enter starts a load.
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
            this.SpnBucket1 = new SpinEdit();
            this.SpnBucket2 = new SpinEdit();
            this.SpnBucket3 = new SpinEdit();
            this.Root = new LayoutControlGroup();
            this.layoutControlGroup1 = new LayoutControlGroup();
            this.layoutControlItem6 = new LayoutControlItem();
            this.layoutControlItem8 = new LayoutControlItem();
            this.layoutControlItem3 = new LayoutControlItem();
            this.layoutControlItem2 = new LayoutControlItem();
            this.layoutControlItem1 = new LayoutControlItem();
            this.layoutControlItem4 = new LayoutControlItem();
            this.layoutControlItem5 = new LayoutControlItem();
            this.layoutControlItem7 = new LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnBucket1.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnBucket2.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnBucket3.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtAsOf);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.SpnBucket1);
            this.layoutControl1.Controls.Add(this.SpnBucket2);
            this.layoutControl1.Controls.Add(this.SpnBucket3);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new Point(22, 87);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new Size(333, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 28;
            this.BtnExport.Text = "";
            this.BtnExport.Click += new EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new Point(361, 87);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new Size(311, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 7;
            this.BtnPrint.Text = "";
            this.BtnPrint.Click += new EventHandler(this.BtnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new Point(13, 146);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new Size(977, 594);
            this.Gc.TabIndex = 8;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.Gv });
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new Font("Tahoma", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new Font("Tahoma", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtAsOf
            // 
            this.TxtAsOf.EditValue = null;
            this.TxtAsOf.Location = new Point(678, 43);
            this.TxtAsOf.Name = "TxtAsOf";
            this.TxtAsOf.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.TxtAsOf.Properties.Appearance.Options.UseFont = true;
            this.TxtAsOf.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.TxtAsOf.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.TxtAsOf.Size = new Size(194, 38);
            this.TxtAsOf.StyleController = this.layoutControl1;
            this.TxtAsOf.TabIndex = 2;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new Point(678, 87);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new Size(303, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 6;
            this.BtnLoad.Text = "";
            this.BtnLoad.Click += new EventHandler(this.BtnLoad_Click);
            // 
            // SpnBucket1
            // 
            this.SpnBucket1.EditValue = new decimal(new int[] { 30, 0, 0, 0 });
            this.SpnBucket1.Location = new Point(439, 43);
            this.SpnBucket1.Name = "SpnBucket1";
            this.SpnBucket1.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.SpnBucket1.Properties.Appearance.Options.UseFont = true;
            this.SpnBucket1.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnBucket1.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.SpnBucket1.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.SpnBucket1.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.SpnBucket1.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Default;
            this.SpnBucket1.Properties.NullText = "";
            this.SpnBucket1.Size = new Size(124, 38);
            this.SpnBucket1.StyleController = this.layoutControl1;
            this.SpnBucket1.TabIndex = 3;
            // 
            // SpnBucket2
            // 
            this.SpnBucket2.EditValue = new decimal(new int[] { 60, 0, 0, 0 });
            this.SpnBucket2.Location = new Point(214, 43);
            this.SpnBucket2.Name = "SpnBucket2";
            this.SpnBucket2.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.SpnBucket2.Properties.Appearance.Options.UseFont = true;
            this.SpnBucket2.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnBucket2.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.SpnBucket2.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.SpnBucket2.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.SpnBucket2.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Default;
            this.SpnBucket2.Size = new Size(110, 38);
            this.SpnBucket2.StyleController = this.layoutControl1;
            this.SpnBucket2.TabIndex = 4;
            // 
            // SpnBucket3
            // 
            this.SpnBucket3.EditValue = new decimal(new int[] { 90, 0, 0, 0 });
            this.SpnBucket3.Location = new Point(22, 43);
            this.SpnBucket3.Name = "SpnBucket3";
            this.SpnBucket3.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.SpnBucket3.Properties.Appearance.Options.UseFont = true;
            this.SpnBucket3.Properties.Appearance.Options.UseTextOptions = true;
            this.SpnBucket3.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.SpnBucket3.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.SpnBucket3.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            this.SpnBucket3.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Default;
            this.SpnBucket3.Size = new Size(77, 38);
            this.SpnBucket3.StyleController = this.layoutControl1;
            this.SpnBucket3.TabIndex = 5;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new BaseLayoutItem[] { this.layoutControlGroup1, this.layoutControlItem7 });
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new Size(1003, 753);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            this.layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] { this.layoutControlItem6, this.layoutControlItem8, this.layoutControlItem3, this.layoutControlItem2, this.layoutControlItem1, this.layoutControlItem4, this.layoutControlItem5 });
            this.layoutControlGroup1.Location = new Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new Size(997, 133);
            this.layoutControlGroup1.Text = "";
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new Point(656, 44);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new Size(309, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new Point(339, 44);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new Size(317, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.Control = this.SpnBucket3;
            this.layoutControlItem3.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = "";
            this.layoutControlItem3.Location = new Point(0, 0);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem3.Size = new Size(192, 44);
            this.layoutControlItem3.Text = "";
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.SpnBucket2;
            this.layoutControlItem2.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem2.CustomizationFormText = "";
            this.layoutControlItem2.Location = new Point(192, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new Size(225, 44);
            this.layoutControlItem2.Text = "";
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem1.Control = this.TxtAsOf;
            this.layoutControlItem1.Location = new Point(656, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new Size(309, 44);
            this.layoutControlItem1.Text = "";
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.BtnExport;
            this.layoutControlItem4.Location = new Point(0, 44);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new Size(339, 36);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.Control = this.SpnBucket1;
            this.layoutControlItem5.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem5.CustomizationFormText = "";
            this.layoutControlItem5.Location = new Point(417, 0);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem5.Size = new Size(239, 44);
            this.layoutControlItem5.Text = "";
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new Point(0, 133);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(10, 10, 10, 10);
            this.layoutControlItem7.Size = new Size(997, 614);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptAPAging
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "RptAPAging";
            this.RightToLeft = RightToLeft.Yes;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "";
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAsOf.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnBucket1.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnBucket2.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnBucket3.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
