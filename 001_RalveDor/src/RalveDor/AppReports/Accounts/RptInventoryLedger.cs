/*
 * Lets the user pick a date range, an inventory account or item and a cost center, loads the
 * matching inventory movements on a background task, and shows them in a read-only grid that can
 * be printed or exported. Frm_Load fills both lookups. The cost center lookup's change handler
 * stores the chosen id in a field that LoadDataAsync reads when it builds the query object.
 * LoadDataAsync also stores the dates and a subtitle that BtnPrint_Click later passes to the
 * report. Grid columns are defined once in the constructor, and the cost columns are hidden there
 * when the screen permission does not allow showing costs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppReports.Common;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// كشف حركة مخزون — يعرض عمليات المخزون ضمن فترة محددة مع فلترة بالمادة ومركز التكلفة.
    /// </summary>
    public class RptInventoryLedger : DevExpress.XtraEditors.XtraForm
    {
        #region Global Variables

        /// <summary>
        /// Cost center filter passed to the query, where 0 means all centers. Only the lookup's
        /// change handler writes it, so it stays 0 until the user picks a center.
        /// </summary>
        private int _selectedCenterId;
        /// <summary>
        /// Handle of the loading overlay over the grid. It is set just before the query and closed
        /// and nulled in the finally block of LoadDataAsync.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Token source of the latest load. It is replaced on each load and cancelled when a new
        /// load starts or the form closes.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Set at the start of every load attempt, before the range check. Printing reuses them, so
        /// it shows the last dates entered even if that load returned nothing.
        /// </summary>
        private DateTime dFrom;
        private DateTime dTo;

        RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();

        Account xAccount = new Account();
        /// <summary>
        /// Report header and subtitle passed to the print report. The subtitle keeps its "all" text
        /// until a load returns rows.
        /// </summary>
        string headerText = "RalveDor";
        string subTitle = "-- الكل --";
        #endregion

        public RptInventoryLedger()
        {
            // InitializeComponent must run first because the date guard and InitializeGrid work on
            // controls it creates.
            InitializeComponent();
            RalveDor.AppReports.Common.DaqiqReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            InitializeGrid();
        }

        #region Events

        /// <summary>
        /// حقول التكلفة التي تُخفى عن المستخدم بلا صلاحية تكلفة.
        /// </summary>
        private static readonly string[] CostValueFields = { "col_debit", "col_credit", "col_balance" };

        /// <summary>
        /// Reads the screen's cost permission and returns early when costs may be shown. Otherwise
        /// it hides each cost column and removes it from the customization form, so the user cannot
        /// bring it back from there.
        /// </summary>
        private static void MaskCostColumnsOnGridView(GridView gridView)
        {
            bool showCosts;
            bool requireMask;
            DaqiqReportCostGuard.ReadScreenPermission("RptInventoryLedger", "RptInventoryLedger", out showCosts, out requireMask);
            if (showCosts)
            {
                return;
            }

            foreach (string fieldName in CostValueFields)
            {
                // A field name not present in the view is skipped rather than failing.
                GridColumn costColumn = gridView.Columns[fieldName];
                if (costColumn == null)
                {
                    continue;
                }

                costColumn.Visible = false;
                costColumn.OptionsColumn.ShowInCustomizationForm = false;
            }
        }

        /// <summary>
        /// Toggled off for the length of a load and back on in its finally block, so the dates and
        /// the load and print buttons cannot be used mid-query.
        /// </summary>
        private void SetUiEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        private async Task LoadDataAsync()
        {
            dFrom = TxtDateFrom.DateTime.Date;
            dTo = TxtDateTo.DateTime.Date;

            // Equal dates pass this check and give a one-day ledger. A reversed range shows a
            // warning and stops before any query runs.
            if (dTo < dFrom)
            {
                MessageBox.Show("تاريخ النهاية يجب أن يكون بعد تاريخ البداية", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int accId;
            // A null or non-positive selection becomes 0, which the query receives as "all items".
            if (LkpAcc.EditValue == null || Convert.ToInt32(LkpAcc.EditValue) < 1)
                accId = 0;
            else
                accId = (int)LkpAcc.EditValue;

            // Cancelling the previous token only stops a query that has not yet started. The token
            // is checked once, at the start of the background work.
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;

            SetUiEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                // Query settings: closed entries are kept, closing journals are left out, and
                // results are limited to the selected cost center (0 for all).
                var ks = new Classes.KashfHisab
                {
                    ExcludeClosedEntries = false,
                    ExcludeClosingJournals = true,
                    ClosingRegHeadType = DaqiqRegHeadKinds.Closing,
                    CurrentCostCenterID = _selectedCenterId
                };
                // The query runs on the thread pool so the form stays responsive.
                // ConfigureAwait(true) brings execution back to the UI thread, which the grid and
                // message box calls below require.
                var dt = await Task
                    .Run(() =>
                    {
                        ct.ThrowIfCancellationRequested();
                        return ks.GetInventoryLedger(dFrom, dTo, accId, true, new[] { 12 });
                    }, ct)
                    .ConfigureAwait(true);
                // An empty or null result clears the grid and returns, leaving the subtitle from
                // any earlier load. The finally block still runs.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد حركة مخزون ضمن الفترة والمعايير المحددة", "نتيجة البحث", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                    return;
                }

                var view = (GridView)Gc.MainView;
                // Wrapping the data source swap and column fitting in Begin/EndDataUpdate makes
                // the view refresh once instead of for each change.
                view.BeginDataUpdate();
                Gc.DataSource = dt;
                RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(view, "col_item_name", 150);
                view.EndDataUpdate();

                // Builds the subtitle from the chosen item name and formatted dates when an item
                // is selected. Otherwise it uses generic wording with the same date range.
                subTitle = LkpAcc.EditValue != null && Convert.ToInt32(LkpAcc.EditValue) > 0
                    ? "حركة مخزون المادة: " + LkpAcc.Text + " من " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(dFrom) + " إلى " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(dTo)
                    : "عمليات المخزون من " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(dFrom) + " إلى " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(dTo);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is swallowed by the catch above. Any other failure is logged under
                // the reporting category and the user is told to narrow the period or cost center.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "خطأ في تحميل بيانات كشف الحركة", "RptInventoryLedger", null, "يُرجى ضبط الفلاتر للحدّ من حجم البيانات المحمّلة", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(
                    "تعذّر تحميل الكشف. حاوِل تضييق الفترة الزمنية أو استخدام فلتر مركز تكلفة محدد.",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including the early returns for empty data, so the overlay
                // never stays up and the controls are always re-enabled.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUiEnabled(true);
            }
        }

        /// <summary>
        /// As an async void handler, any exception escaping LoadDataAsync would otherwise surface
        /// unhandled on the UI context, so it is caught and reported here.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadDataAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "تحميل كشف الحركة", "RptInventoryLedger", null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        // ==================== طباعة / Printing ====================
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the fields saved by the last load. Before any load, the dates are default
                // DateTime values and the subtitle reads "all".
                ClsMain.Instance.ShowGeneralReport(headerText, subTitle, dFrom, dTo, Gc, null, null, null, null, null, Name, this);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Reporting, "خطأ في طباعة كشف الحركة", "RptInventoryLedger", null, "تحقق من توفر بيانات الطباعة وقوالب الطباعة", null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء معاينة التقرير", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Frm_Load(object sender, EventArgs e)
        {
            // Account lookup data must be fetched before InitializeAccountLookup binds it as the
            // data source.
            xAccount.Data_Get_LkpAcc_Inventory(false);
            InitializeAccountLookup();

            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Adds an "all cost centers" row with id 0 at the top, unless the table already
                // has an id-0 row. The code column, when present, is set to DBNull.
                bool hasZero = xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r => System.Convert.ToInt32(r["col_id"]) == 0);
                if (!hasZero)
                {
                    var zeroRow = xCostCenter.Dt_Get_Lkp.NewRow();
                    zeroRow["col_id"] = 0;
                    zeroRow["col_name"] = "كل مراكز التكلفة / جميع";
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains("col_code"))
                        zeroRow["col_code"] = DBNull.Value;
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(zeroRow, 0);
                }
            }
            // SetLookup clears the value, and the next line then selects the id-0 row. The change
            // handler is attached only after that, so this initial selection does not raise it;
            // the field is already 0 anyway.
            SetLookup(LkpCostCenters, xCostCenter.Dt_Get_Lkp, "col_name", "col_id");
            LkpCostCenters.EditValue = 0;
            LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;
        }

        private void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            // Resetting to 0 first means a null or non-numeric value falls back to all centers.
            _selectedCenterId = 0;
            if (LkpCostCenters.EditValue != null && int.TryParse(LkpCostCenters.EditValue.ToString(), out int val))
                _selectedCenterId = val;
        }

        /// <summary>
        /// Binds a lookup to a table and builds its popup columns from the data. It hides the value
        /// column when it differs from the display column, strips headers, indicator and footer,
        /// and clears the current value.
        /// </summary>
        private void SetLookup(GridLookUpEdit cmb, DataTable Dt, string displayMember, string valueMember)
        {
            cmb.Properties.DataSource = Dt;
            cmb.Properties.DisplayMember = displayMember;
            cmb.Properties.ValueMember = valueMember;

            cmb.Properties.PopulateViewColumns();
            var view = cmb.Properties.View;
            if (view != null)
            {
                if (displayMember != valueMember && view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                view.OptionsView.ShowColumnHeaders = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowFooter = false;
            }

            cmb.EditValue = null;
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            ClsMain.Instance.ExportToExel(Text, Gc, this, null, null, null, null, null, null, null, null, null, null, null, null,
                RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical, RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid, null);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels any pending load before the form closes, so a query that has not started
            // never runs.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// قائمة حسابات المخزون.
        /// </summary>
        private void InitializeAccountLookup()
        {
            // Null input is allowed and shown as "all". LoadDataAsync turns null into account id
            // 0.
            LkpAcc.Properties.AllowNullInput = DefaultBoolean.True;
            LkpAcc.Properties.NullText = "-- الكل --";
            LkpAcc.Properties.NullValuePrompt = "-- الكل --";
            LkpAcc.Properties.ValidateOnEnterKey = true;
            LkpAcc.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.ImmediatePopup = true;

            // The data source is assigned before PopulateViewColumns, which builds the popup
            // columns from it. The column tweaks below then apply to those generated columns.
            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);
            LkpAcc.Properties.DisplayMember = "col_name";
            LkpAcc.Properties.ValueMember = "col_id";

            LkpAcc.Properties.PopulateViewColumns();
            var view = LkpAcc.Properties.View;
            if (view != null)
            {
                // Each tweak checks for the column first, since the columns depend on what the
                // account table contains.
                if (view.Columns["col_id"] != null)
                    view.Columns["col_id"].Visible = false;
                if (view.Columns["col_kind"] != null)
                    view.Columns["col_kind"].Caption = "النوع";
                if (view.Columns["col_name"] != null)
                    view.Columns["col_name"].Caption = "اسم الحساب/المادة";
                if (view.Columns["col_acc_type"] != null)
                    view.Columns["col_acc_type"].Visible = false;
                if (view.Columns["col_parent_AC_id"] != null)
                    view.Columns["col_parent_AC_id"].Visible = false;
                if (view.Columns["col_level"] != null)
                    view.Columns["col_level"].Visible = false;
                if (view.Columns["col_is_final"] != null)
                    view.Columns["col_is_final"].Visible = false;
                if (view.Columns["col_is_used"] != null)
                    view.Columns["col_is_used"].Visible = false;
            }

            LkpAcc.Properties.TextEditStyle = TextEditStyles.Standard;
        }

        /// <summary>
        /// Rebuilds the main view's columns from scratch. Field names must match the columns of the
        /// table GetInventoryLedger returns, and the cost columns must match the names in
        /// CostValueFields.
        /// </summary>
        private void InitializeGrid()
        {
            var gridView = Gc.MainView as GridView;
            gridView.BeginUpdate();

            gridView.Columns.Clear();

            gridView.OptionsBehavior.ReadOnly = true;
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.OptionsView.ColumnAutoWidth = false;

            gridView.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gridView.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            GridColumn cIdx = gridView.Columns.AddVisible("col_idx", "رقم");
            // Unbound row-number column filled by the CustomUnboundColumnData handler below.
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            gridView.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == cIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            gridView.Columns.AddVisible("col_voch_date", "التاريخ").DisplayFormat.FormatString = "yyyy/MM/dd";
            gridView.Columns["col_voch_date"].DisplayFormat.FormatType = FormatType.DateTime;
            gridView.Columns["col_voch_date"].Width = 95;

            gridView.Columns.AddVisible("col_voch_type_code", "نوع ورقة").Width = 85;
            gridView.Columns.AddVisible("col_voch_num", "رقم العملية").Width = 75;
            gridView.Columns.AddVisible("col_voch_type_name", "وصف العملية").Width = 120;
            gridView.Columns.AddVisible("col_item_name", "مادة").Width = 260;

            // The three cost columns share the base money format. MaskCostColumnsOnGridView finds
            // them by these field names.
            GridColumn costDebit = gridView.Columns.AddVisible("col_debit", "وارد (تكلفة)");
            costDebit.DisplayFormat.FormatType = FormatType.Numeric;
            costDebit.DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
            costDebit.Width = 100;

            GridColumn costCredit = gridView.Columns.AddVisible("col_credit", "منصرف (تكلفة)");
            costCredit.DisplayFormat.FormatType = FormatType.Numeric;
            costCredit.DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
            costCredit.Width = 100;

            GridColumn costBalance = gridView.Columns.AddVisible("col_balance", "الرصيد (تكلفة)");
            costBalance.DisplayFormat.FormatType = FormatType.Numeric;
            costBalance.DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
            costBalance.Width = 120;

            gridView.RowStyle += (s, e) =>
            {
                // Negative handles are not data rows, so they have no DataRow to read.
                if (e.RowHandle < 0) return;
                var view = (GridView)s;
                System.Data.DataRow row = view.GetDataRow(e.RowHandle);
                if (row == null) return;

                string vTypeCode = Convert.ToString(row["col_voch_type_code"]);
                // Rows whose voucher type code matches one of these three values are drawn bold on
                // a light gray background. HighPriority lets this override the view's other row
                // appearances.
                if (vTypeCode == "BD" || vTypeCode == "B" || vTypeCode == "IT")
                {
                    e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                    e.Appearance.BackColor = Color.FromArgb(245, 245, 245);
                    e.HighPriority = true;
                }
            };

            // Masking has to come after the columns are added, because it looks them up by field
            // name.
            MaskCostColumnsOnGridView(gridView);

            RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(gridView, "col_item_name", 150);

            gridView.EndUpdate();
        }

        #endregion

        #region Designer

        /// <summary>
        /// Designer container released in Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraEditors.GridLookUpEdit LkpAcc;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCostCenters;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the filter group and grid, wires the button Click handlers and the
        /// form Load event to Frm_Load, and makes BtnLoad the accept button so Enter starts a load.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            this.TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.LkpAcc = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpCostCenters = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView11 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpAcc.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtDateFrom);
            this.layoutControl1.Controls.Add(this.TxtDateTo);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.LkpAcc);
            this.layoutControl1.Controls.Add(this.LkpCostCenters);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(22, 88);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new System.Drawing.Size(320, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 15;
            this.BtnExport.Text = "تصدير";
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(348, 88);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new System.Drawing.Size(303, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = "طباعة";
            this.BtnPrint.Click += new System.EventHandler(this.BtnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 152);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(967, 583);
            this.Gc.TabIndex = 5;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(264, 44);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Size = new System.Drawing.Size(147, 38);
            this.TxtDateFrom.StyleController = this.layoutControl1;
            this.TxtDateFrom.TabIndex = 0;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(22, 44);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Size = new System.Drawing.Size(171, 38);
            this.TxtDateTo.StyleController = this.layoutControl1;
            this.TxtDateTo.TabIndex = 2;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(657, 88);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new System.Drawing.Size(324, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 4;
            this.BtnLoad.Text = "عرض";
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // LkpAcc
            // 
            this.LkpAcc.Location = new System.Drawing.Point(770, 44);
            this.LkpAcc.Name = "LkpAcc";
            this.LkpAcc.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LkpAcc.Properties.Appearance.Options.UseFont = true;
            this.LkpAcc.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpAcc.Properties.NullText = "-- الكل --";
            this.LkpAcc.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpAcc.Size = new System.Drawing.Size(146, 38);
            this.LkpAcc.StyleController = this.layoutControl1;
            this.LkpAcc.TabIndex = 3;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = "gridLookUpEdit1View";
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCostCenters
            // 
            this.LkpCostCenters.Location = new System.Drawing.Point(482, 44);
            this.LkpCostCenters.Name = "LkpCostCenters";
            this.LkpCostCenters.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenters.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCostCenters.Properties.NullText = "-- الكل --";
            this.LkpCostCenters.Properties.PopupSizeable = false;
            this.LkpCostCenters.Properties.PopupView = this.gridView11;
            this.LkpCostCenters.Size = new System.Drawing.Size(173, 38);
            this.LkpCostCenters.StyleController = this.layoutControl1;
            this.LkpCostCenters.TabIndex = 7;
            // 
            // gridView11
            // 
            this.gridView11.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView11.Name = "gridView11";
            this.gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem7});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem6,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem8,
            this.layoutControlItem2,
            this.layoutControlItem1,
            this.layoutControlItem13});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new System.Drawing.Size(997, 134);
            this.layoutControlGroup1.Text = "خيارات العرض";
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new System.Drawing.Point(635, 44);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new System.Drawing.Size(330, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.LkpAcc;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = "المادة";
            this.layoutControlItem3.Location = new System.Drawing.Point(748, 0);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem3.Size = new System.Drawing.Size(217, 44);
            this.layoutControlItem3.Text = "المادة";
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.BtnExport;
            this.layoutControlItem4.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(326, 36);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new System.Drawing.Point(326, 44);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(309, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.TxtDateTo;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new System.Drawing.Size(242, 44);
            this.layoutControlItem2.Text = "إلى تاريخ";
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.TxtDateFrom;
            this.layoutControlItem1.Location = new System.Drawing.Point(242, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new System.Drawing.Size(218, 44);
            this.layoutControlItem1.Text = "من تاريخ";
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.Control = this.LkpCostCenters;
            this.layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem13.CustomizationFormText = "مركز التكلفة";
            this.layoutControlItem13.Location = new System.Drawing.Point(460, 0);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new System.Drawing.Size(288, 44);
            this.layoutControlItem13.Text = "مركز التكلفة";
            this.layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem13.TextToControlDistance = 16;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 134);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(997, 613);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptInventoryLedger
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "RptInventoryLedger";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RalveDor";
            this.Load += new System.EventHandler(this.Frm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpAcc.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
