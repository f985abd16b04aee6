/*
 * Shows sales grouped by account for a chosen date range in a read-only grid, with print and PDF
 * export through UnifiedGridReportHelper. The constructor builds the controls, sets the default
 * date range and defines the grid columns once, and the Load event then fills the account lookup.
 * Pressing Load checks the dates, disables the inputs, runs OpsInventoryReports.GetSalesByCustomer
 * on a worker thread and binds the returned DataTable, restoring the inputs afterward. A shared
 * CancellationTokenSource lets a new load, or closing the form, cancel a pending one. Three grid
 * columns are hidden unless PermissionService grants view rights under "rptSalesKard", which is
 * also the form's Name.
 */
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Permission;
using DevExpress.XtraSplashScreen;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppReports.Operations
{
    public class RptSalesByCustomer : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Belongs to the most recent load; LoadReportAsync replaces it on every run and
        /// OnFormClosing cancels it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Non-null only while a load is running; the finally block in LoadReportAsync closes it
        /// and sets it back to null.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;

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
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpAcc;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;

        /// <summary>
        /// Holds the lookup data that ConfigureAccountLookup binds through Dt_Get_LkpAcc_Costemr,
        /// after the Load handler has called Data_Get_LkpAcc_Costemr on this same instance.
        /// </summary>
        private Account xAccount = new Account();
        private User xUser = new User();
        private Stores xStores = new Stores();

        public RptSalesByCustomer()
        {
            // Has to run first, because every control used by the next two calls is created inside
            // InitializeComponent.
            InitializeComponent();
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo, 0, null);
            InitGrid();
        }

        /// <summary>
        /// Binds LkpAcc to the account table and shapes its popup view. PopulateViewColumns creates
        /// the view columns from the data source, so the Hide and Caption calls only work after it
        /// runs; each helper skips a field that has no column, so a table without one of these
        /// fields does not throw.
        /// </summary>
        private void ConfigureAccountLookup()
        {
            var props = LkpAcc.Properties;
            props.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            props.NullText = Localization2.UiStrings.EmptyValueText();
            props.NullValuePrompt = Localization2.UiStrings.EmptyValueText();
            props.ValidateOnEnterKey = true;
            props.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            props.ImmediatePopup = true;
            props.DataSource = xAccount.Dt_Get_LkpAcc_Costemr;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);
            props.DisplayMember = Localization2.UiStrings.aa();
            props.ValueMember = Localization2.UiStrings.ey();
            props.PopulateViewColumns();

            var view = props.View;
            if (view != null)
            {
                void Hide(string field)
                {
                    var col = view.Columns[field];
                    if (col != null) col.Visible = false;
                }
                void Caption(string field, string caption)
                {
                    var col = view.Columns[field];
                    if (col != null) col.Caption = caption;
                }

                Hide(Localization2.UiStrings.ey());
                Caption(Localization2.UiStrings.z(), Localization2.UiStrings.DCK());
                Caption(Localization2.UiStrings.aa(), Localization2.UiStrings.aB());
                Caption(Localization2.UiStrings.ac(), Localization2.UiStrings.aD());
                Caption(Localization2.UiStrings.DAt(), Localization2.UiStrings.DCk());
                Caption(Localization2.UiStrings.ad(), Localization2.UiStrings.aE());
                Hide(Localization2.UiStrings.iW());
                Hide(Localization2.UiStrings.iw());
                Hide(Localization2.UiStrings.DDb());
                Hide(Localization2.UiStrings.ByJ());
                Hide(Localization2.UiStrings.CPs());
            }
            // Standard style lets the user type into the lookup as well as pick from the popup.
            props.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
        }

        /// <summary>
        /// Print and export pass the same arguments: the grid, the form's Name and Text, the
        /// account subtitle, and the date parts of both editors.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.PrintFromGrid(this, Gc, Name, Text, GetSelectedAccountSubtitle(),
                TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.ExportPdfFromGrid(this, Gc, Name, Text, GetSelectedAccountSubtitle(),
                TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date);
        }

        /// <summary>
        /// Returns an empty string when no account text is shown; otherwise returns the lookup's
        /// display text after a fixed label.
        /// </summary>
        private string GetSelectedAccountSubtitle()
        {
            return string.IsNullOrWhiteSpace(LkpAcc.Text) ? string.Empty : "الحساب: " + LkpAcc.Text;
        }

        /// <summary>
        /// Makes a lookup clearable: committing blank typed text sets EditValue to null instead of
        /// adding a new value, and Backspace or Delete clears the selection outright.
        /// </summary>
        private void PrepareLookUp(DevExpress.XtraEditors.GridLookUpEdit lkp)
        {
            lkp.ProcessNewValue += (s, ev) => { if (ev.DisplayValue == null || string.IsNullOrWhiteSpace(ev.DisplayValue.ToString())) { ev.Handled = true; lkp.EditValue = null; } };
            lkp.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            lkp.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            lkp.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Back || ev.KeyCode == Keys.Delete) lkp.EditValue = null; };
        }

        private void CloseForm_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stops a load that is still pending so its worker query does not start after the form
            // is gone.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// As an async void handler, this is the last place exceptions can be caught. It catches
        /// the ones LoadReportAsync does not handle itself, such as failures before its try block
        /// while disabling inputs or showing the overlay.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Localization2.UiStrings.lHs(), Name, null, Models.DaqiqErrorCategory.Ui, Models.DaqiqErrorSeverity.Error);
            }
        }

        private async Task LoadReportAsync()
        {
            // Cancels any earlier load before creating a fresh source, so only the newest request
            // keeps a live token.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            var d1 = TxtDateFrom.DateTime.Date;
            var d2 = TxtDateTo.DateTime.Date;
            // Equal dates are accepted as a one-day range. The check runs before the inputs are
            // disabled, so an early return leaves the form usable.
            if (d2 < d1)
            {
                MessageBox.Show("تاريخ النهاية يجب أن يكون بعد البداية.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any EditValue that is not a boxed int, including null when nothing is selected, is
            // passed on as null.
            int? accID = LkpAcc.EditValue as int?;

            // Passing false disables the inputs for the duration of the load; the finally block
            // passes true to enable them again.
            SetUiLoading(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                var repo = new OpsInventoryReports();
                DataTable dt = await Task.Run(() =>
                {
                    // The token is checked only here, before the query starts. If it is already
                    // cancelled, Task.Run throws OperationCanceledException, which the empty catch
                    // below swallows without a message.
                    ct.ThrowIfCancellationRequested();
                    return repo.GetSalesByCustomer(d1, d2, accID);
                }, ct);

                // A null or empty result clears the grid instead of leaving the previous report on
                // screen. The finally block still runs after this return.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات ضمن النطاق المحدد", "نتائج", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                    return;
                }

                var view = (DevExpress.XtraGrid.Views.Grid.GridView)Gc.MainView;
                // Binding inside BeginDataUpdate/EndDataUpdate lets the view refresh once, after
                // the new table and column widths are both in place.
                view.BeginDataUpdate();
                Gc.DataSource = dt;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.DDi(), 100);
                view.EndDataUpdate();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Reporting, "SalesByCustomer.Load", Name, null, Localization2.UiStrings.lhz(), null, null, null, Models.DaqiqErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تحميل التقرير", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including cancellation, errors and the empty-result return,
                // so the overlay is never left open and the inputs are always enabled again.
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUiLoading(true);
            }
        }

        /// <summary>
        /// The argument is the enabled state: false while loading, true afterward.
        /// </summary>
        private void SetUiLoading(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpAcc.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// Runs once from the constructor and rebuilds the columns from scratch, so designer-made
        /// columns on Gv are discarded. The columns are bound by field name, so they only show data
        /// when the DataTable returned by GetSalesByCustomer has matching column names.
        /// </summary>
        private void InitGrid()
        {
            var view = Gc.MainView as DevExpress.XtraGrid.Views.Grid.GridView;
            if (view == null) return;

            view.BeginUpdate();
            view.Columns.Clear();
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowAutoFilterRow = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new System.Drawing.Font(view.Appearance.HeaderPanel.Font, System.Drawing.FontStyle.Bold);
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            // Adds a hidden bound column for this field, so it is still carried in the view
            // without being shown.
            view.Columns.AddVisible(Localization2.UiStrings.ey(), Localization2.UiStrings.bWi()).Visible = false;

            var cIdx = view.Columns.AddVisible(Localization2.UiStrings.NW(), Localization2.UiStrings.NoHeader());
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            view.CustomUnboundColumnData += (s, g) =>
            {
                // Numbers rows by their position in the data source, not the visible order. For
                // example, the first DataTable row shows 1 even after sorting moves it down.
                if (g.Column == cIdx && g.IsGetData) g.Value = g.ListSourceRowIndex + 1;
            };

            view.Columns.AddVisible(Localization2.UiStrings.aa(), Localization2.UiStrings.DDg()).Width = 220;

            // أعمدة المبالغ الثلاثة
            view.Columns.AddVisible(Localization2.UiStrings.cUs(), Localization2.UiStrings.czY()).Width = 130;
            view.Columns.AddVisible(Localization2.UiStrings.IF(), Localization2.UiStrings.DDD()).Width = 130;
            view.Columns.AddVisible(Localization2.UiStrings.BWN(), Localization2.UiStrings.bQL()).Width = 130;

            // عمود هامش الربح %
            var cProfit = view.Columns.AddField(Localization2.UiStrings.DDH());
            cProfit.Caption = Localization2.UiStrings.DDh(); cProfit.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
            cProfit.Visible = true; cProfit.Width = 110;
            cProfit.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            cProfit.DisplayFormat.FormatString = Localization2.UiStrings.DDI();
            // This second handler runs for every unbound cell too, so it filters by field name and
            // leaves the row-number column to the first handler.
            view.CustomUnboundColumnData += (s, g) =>
            {
                if (g.Column.FieldName != Localization2.UiStrings.DDH() || !g.IsGetData) return;
                decimal invQty;
                decimal salesAmt;
                // A value that fails to parse leaves the out variable at 0, so a null or
                // non-numeric cell counts as zero.
                decimal.TryParse(System.Convert.ToString(((DataRowView)g.Row)[Localization2.UiStrings.cUs()]), out invQty);
                decimal.TryParse(System.Convert.ToString(((DataRowView)g.Row)[Localization2.UiStrings.BWN()]), out salesAmt);
                // Divides the BWN field by the cUs field: 150 over 100 gives 1.5. A zero divisor
                // gives 0 instead of throwing DivideByZeroException.
                g.Value = invQty != 0 ? (salesAmt / invQty) : 0m;
            };

            // AutoFilters numeric format
            foreach (var name in new[] { Localization2.UiStrings.cUs(), Localization2.UiStrings.IF(), Localization2.UiStrings.BWN() })
            {
                var c = view.Columns[name];
                if (c != null)
                {
                    c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    c.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                    c.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                    // Contains makes the auto-filter row match typed text anywhere in the value
                    // instead of only exact values.
                    c.OptionsFilter.AutoFilterCondition = DevExpress.XtraGrid.Columns.AutoFilterCondition.Contains;
                }
            }

            // Replaces any existing summaries on the column with one Sum item, which appears in
            // the footer enabled above. A missing column is skipped.
            void AddSum(string f, string disp)
            {
                var col = view.Columns[f];
                if (col == null) return;
                col.Summary.Clear();
                col.Summary.Add(new DevExpress.XtraGrid.GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, f, MelroliaMoneyPrint.SummaryFormat(disp)));
            }
            AddSum(Localization2.UiStrings.cUs(), Localization2.UiStrings.Dcw());
            AddSum(Localization2.UiStrings.IF(), Localization2.UiStrings.Dcw());
            AddSum(Localization2.UiStrings.BWN(), Localization2.UiStrings.Dcw());

            // Permissions are applied after all columns exist, because ApplyCol looks the columns
            // up by field name.
            ApplyProfitVisibility(view);
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.DDi(), 100);
            view.EndUpdate();
        }

        /// <summary>
        /// Reads rights under the same key as the form's Name. If the lookup throws or returns
        /// null, both flags stay false and all three columns are hidden. The IF column needs only
        /// the view-cost right; the BWN and computed columns need both the view-cost and
        /// view-profit rights.
        /// </summary>
        private static void ApplyProfitVisibility(DevExpress.XtraGrid.Views.Grid.GridView view)
        {
            bool cost = false, profit = false;
            try
            {
                var per = PermissionService.For("rptSalesKard");
                cost = per != null && per.CanViewCost;
                profit = per != null && per.CanViewProfit;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Reporting, "SalesByCustomer.ApplyProfitVisibility", "rptSalesKard", null, Localization2.UiStrings.DDj(), null, null, null, Models.DaqiqErrorSeverity.Error);
            }
            ApplyCol(view.Columns[Localization2.UiStrings.IF()], cost);
            ApplyCol(view.Columns[Localization2.UiStrings.BWN()], cost && profit);
            ApplyCol(view.Columns[Localization2.UiStrings.DDH()], cost && profit);
        }

        /// <summary>
        /// Only ever hides a column, never shows one. It also removes the column from the
        /// customization form, so the user cannot bring it back from the grid's column chooser.
        /// </summary>
        private static void ApplyCol(DevExpress.XtraGrid.Columns.GridColumn c, bool allow)
        {
            if (c == null || allow) return;
            c.Visible = false;
            c.OptionsColumn.ShowInCustomizationForm = false;
        }

        /// <summary>
        /// The account data is loaded before ConfigureAccountLookup, which binds to it.
        /// </summary>
        private void RptSalesByCustomer_Load(object sender, EventArgs e)
        {
            xUser.Data_Get_Lkp();
            xAccount.Data_Get_LkpAcc_Costemr();
            xStores.Data_Get_Lkp();
            ConfigureAccountLookup();
        }

        /// <summary>
        /// Releases the designer component container if one was created, then defers to the base
        /// form.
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
        /// Builds the form's control tree: a top panel holding the dates, the account lookup and
        /// three buttons, above the report grid. It sets the form's Name to the permission key that
        /// ApplyProfitVisibility reads, and that Name is also passed to the print, export and
        /// error-reporting calls. AcceptButton makes Enter start a load.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            PnlTop = new DevExpress.XtraEditors.PanelControl();
            layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            BtnExport = new DevExpress.XtraEditors.SimpleButton();
            BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            LkpAcc = new DevExpress.XtraEditors.GridLookUpEdit();
            gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            Gc = new DevExpress.XtraGrid.GridControl();
            Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            Root = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)PnlTop).BeginInit();
            PnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl2).BeginInit();
            layoutControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpAcc.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridLookUpEdit1View).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem14).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem15).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(PnlTop);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = Localization2.UiStrings.Hr();
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new System.Drawing.Size(1003, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = Localization2.UiStrings.Hr();
            // 
            // PnlTop
            // 
            PnlTop.Controls.Add(layoutControl2);
            PnlTop.Location = new System.Drawing.Point(6, 6);
            PnlTop.Name = Localization2.UiStrings.ctZ();
            PnlTop.Size = new System.Drawing.Size(991, 138);
            PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            layoutControl2.Controls.Add(BtnExport);
            layoutControl2.Controls.Add(BtnLoad);
            layoutControl2.Controls.Add(BtnPrint);
            layoutControl2.Controls.Add(TxtDateFrom);
            layoutControl2.Controls.Add(TxtDateTo);
            layoutControl2.Controls.Add(LkpAcc);
            layoutControl2.Dock = DockStyle.Fill;
            layoutControl2.Location = new System.Drawing.Point(2, 2);
            layoutControl2.Name = Localization2.UiStrings.ctz();
            layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl2.Root = layoutControlGroup2;
            layoutControl2.Size = new System.Drawing.Size(987, 134);
            layoutControl2.TabIndex = 0;
            layoutControl2.Text = Localization2.UiStrings.ctz();
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new System.Drawing.Point(19, 85);
            BtnExport.Name = Localization2.UiStrings.cUA();
            BtnExport.Size = new System.Drawing.Size(294, 30);
            BtnExport.StyleController = layoutControl2;
            BtnExport.TabIndex = 22;
            BtnExport.Text = Localization2.UiStrings.aLy();
            BtnExport.Click += BtnExport_Click;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new System.Drawing.Point(655, 85);
            BtnLoad.Name = Localization2.UiStrings.cUa();
            BtnLoad.Size = new System.Drawing.Size(313, 30);
            BtnLoad.StyleController = layoutControl2;
            BtnLoad.TabIndex = 7;
            BtnLoad.Text = Localization2.UiStrings.cUB();
            BtnLoad.Click += BtnLoad_Click;
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new System.Drawing.Point(319, 85);
            BtnPrint.Name = Localization2.UiStrings.cUb();
            BtnPrint.Size = new System.Drawing.Size(330, 30);
            BtnPrint.StyleController = layoutControl2;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = Localization2.UiStrings.ajY();
            BtnPrint.Click += BtnPrint_Click;
            // 
            // TxtDateFrom
            // 
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new System.Drawing.Point(655, 41);
            TxtDateFrom.Name = Localization2.UiStrings.cnR();
            TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateFrom.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            TxtDateFrom.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateFrom.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            TxtDateFrom.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateFrom.Properties.MaskSettings.Set(Localization2.UiStrings.HD(), Localization2.UiStrings.EmptyValueText());
            TxtDateFrom.Size = new System.Drawing.Size(267, 38);
            TxtDateFrom.StyleController = layoutControl2;
            TxtDateFrom.TabIndex = 2;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new System.Drawing.Point(319, 41);
            TxtDateTo.Name = Localization2.UiStrings.cnt();
            TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateTo.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            TxtDateTo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateTo.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            TxtDateTo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateTo.Properties.MaskSettings.Set(Localization2.UiStrings.HD(), Localization2.UiStrings.EmptyValueText());
            TxtDateTo.Size = new System.Drawing.Size(283, 38);
            TxtDateTo.StyleController = layoutControl2;
            TxtDateTo.TabIndex = 2;
            // 
            // LkpAcc
            // 
            LkpAcc.Location = new System.Drawing.Point(19, 41);
            LkpAcc.Name = Localization2.UiStrings.Dca();
            LkpAcc.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            LkpAcc.Properties.Appearance.Options.UseFont = true;
            LkpAcc.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpAcc.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpAcc.Properties.PopupView = gridLookUpEdit1View;
            LkpAcc.Size = new System.Drawing.Size(254, 38);
            LkpAcc.StyleController = layoutControl2;
            LkpAcc.TabIndex = 3;
            // 
            // gridLookUpEdit1View
            // 
            gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = Localization2.UiStrings.cUd();
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControlGroup2
            // 
            layoutControlGroup2.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup2.GroupBordersVisible = false;
            layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlGroup3 });
            layoutControlGroup2.Name = Localization2.UiStrings.hb();
            layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup2.Size = new System.Drawing.Size(987, 134);
            layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            layoutControlGroup3.AppearanceGroup.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup3.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup3.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem13, layoutControlItem1, layoutControlItem12, layoutControlItem2, layoutControlItem14, layoutControlItem3 });
            layoutControlGroup3.Location = new System.Drawing.Point(0, 0);
            layoutControlGroup3.Name = Localization2.UiStrings.jH();
            layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup3.Size = new System.Drawing.Size(975, 122);
            layoutControlGroup3.Text = Localization2.UiStrings.cUE();
            // 
            // layoutControlItem13
            // 
            layoutControlItem13.Control = TxtDateFrom;
            layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem13.CustomizationFormText = Localization2.UiStrings.cUF();
            layoutControlItem13.Location = new System.Drawing.Point(636, 0);
            layoutControlItem13.Name = Localization2.UiStrings.hH();
            layoutControlItem13.Size = new System.Drawing.Size(319, 44);
            layoutControlItem13.Text = Localization2.UiStrings.cUF();
            layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem13.TextToControlDistance = 5;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = BtnPrint;
            layoutControlItem1.Location = new System.Drawing.Point(300, 44);
            layoutControlItem1.Name = Localization2.UiStrings.cuo();
            layoutControlItem1.Size = new System.Drawing.Size(336, 36);
            layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            layoutControlItem12.Control = BtnLoad;
            layoutControlItem12.Location = new System.Drawing.Point(636, 44);
            layoutControlItem12.Name = Localization2.UiStrings.hg();
            layoutControlItem12.Size = new System.Drawing.Size(319, 36);
            layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = BtnExport;
            layoutControlItem2.Location = new System.Drawing.Point(0, 44);
            layoutControlItem2.Name = Localization2.UiStrings.hE();
            layoutControlItem2.Size = new System.Drawing.Size(300, 36);
            layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem14
            // 
            layoutControlItem14.Control = TxtDateTo;
            layoutControlItem14.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem14.CustomizationFormText = Localization2.UiStrings.cUF();
            layoutControlItem14.Location = new System.Drawing.Point(300, 0);
            layoutControlItem14.Name = Localization2.UiStrings.hh();
            layoutControlItem14.Size = new System.Drawing.Size(336, 44);
            layoutControlItem14.Text = Localization2.UiStrings.cUf();
            layoutControlItem14.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem14.TextToControlDistance = 5;
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.Control = LkpAcc;
            layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem3.CustomizationFormText = Localization2.UiStrings.UG();
            layoutControlItem3.Location = new System.Drawing.Point(0, 0);
            layoutControlItem3.Name = Localization2.UiStrings.hf();
            layoutControlItem3.Size = new System.Drawing.Size(300, 44);
            layoutControlItem3.Text = Localization2.UiStrings.UG();
            layoutControlItem3.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem3.TextToControlDistance = 5;
            // 
            // Gc
            // 
            Gc.Location = new System.Drawing.Point(18, 162);
            Gc.MainView = Gv;
            Gc.Name = Localization2.UiStrings.cUG();
            Gc.Size = new System.Drawing.Size(967, 573);
            Gc.TabIndex = 2;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = Localization2.UiStrings.cUg();
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem15, layoutControlItem7 });
            Root.Name = Localization2.UiStrings.hb();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlItem15
            // 
            layoutControlItem15.Control = PnlTop;
            layoutControlItem15.Location = new System.Drawing.Point(0, 0);
            layoutControlItem15.Name = Localization2.UiStrings.cUH();
            layoutControlItem15.Size = new System.Drawing.Size(997, 144);
            layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new System.Drawing.Point(0, 144);
            layoutControlItem7.Name = Localization2.UiStrings.hg();
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new System.Drawing.Size(997, 603);
            layoutControlItem7.TextVisible = false;
            // 
            // RptSalesByCustomer
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1003, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "rptSalesKard";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = Localization2.UiStrings.DDK();
            Load += RptSalesByCustomer_Load;
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)PnlTop).EndInit();
            PnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl2).EndInit();
            layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpAcc.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridLookUpEdit1View).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem14).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem15).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }
    }
}
