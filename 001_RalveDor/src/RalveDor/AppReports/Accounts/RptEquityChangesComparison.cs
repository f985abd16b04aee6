/*
 * Shows a statement of changes in equity for a chosen fiscal year, as-of date and cost center in a
 * right-to-left grid, and prints or exports it. The constructor builds the controls, fills the
 * year and cost-center lookups and builds the grid columns for the current layout mode. Only then
 * are the events wired and the initializing flag cleared, so later filter changes trigger reloads.
 * Every reload goes through LoadDataAsync, which runs the service query and reconciliation on a
 * worker thread and stores the resulting DataTable in _dataSource. That table feeds the grid, the
 * print preview and both export paths, while _layoutMode decides both the grid columns and the
 * report request.
 */
using System;
using RalveDor.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    public class RptEquityChangesComparison : XtraForm
    {
        /// <summary>
        /// Members start at 1, so 0 is not a valid template. The print and PDF handlers treat a
        /// returned 0 as "the user cancelled the template dialog".
        /// </summary>
        private enum ReportTemplate2
        {
            Analytical = 1,
            Official = 2
        }

        private readonly FiscalYear _fiscalYear;
        private readonly EquityChangesComparisonService _service;
        private readonly CompanyInfo _companyInfo = new CompanyInfo();
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Lookup model whose Dt_Get_Lkp table is filled by LoadLkpCostCenter and then bound to
        /// LkpCostCenters.
        /// </summary>
        private readonly RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();

        /// <summary>
        /// 0 means all cost centers. This value is passed unchanged to the service query and to the
        /// reconciliation scope.
        /// </summary>
        private int _selectedCenterId;
        private string _selectedCenterName = "كل مراكز التكلفة";
        /// <summary>
        /// Stays true until InitializeControls finishes. Setting LkpCostCenters.EditValue during
        /// setup raises its change handler, and this flag makes that handler return before loading.
        /// </summary>
        private bool _isInitializing = true;

        // لإلغاء العمليات العالقة لو أغلق المستخدم الشاشة أثناء التحميل.
        private CancellationTokenSource _cts;

        /// <summary>
        /// Overlay shown only during PDF export and closed in that method's finally block.
        /// LoadDataAsync uses its own local handle instead.
        /// </summary>
        private DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _overlay;

        // ناتج آخر تحميل — مصدر الطباعة والتصدير ما لم يُعد التحميل.
        private DataTable _dataSource;
        // قفل إعادة الدخول: يمنع تنفيذ عمليتَي تحميل متزامنتين.
        private bool _isLoading;

        // قيم مبسطة مقروءة بأمان داخل الخيوط الخلفية.
        private int _currentYearId;
        /// <summary>
        /// Set by LoadDataAsync after the date is clamped to the fiscal year. It is then read by
        /// the worker thread, the info label and the official title.
        /// </summary>
        private DateTime _asOfDate;

        /// <summary>
        /// Detailed matches the radio group's initial index 0. The radio handler keeps the two in
        /// step afterwards.
        /// </summary>
        private EquityChangesComparisonService.EquityChangesLayoutMode _layoutMode =
            EquityChangesComparisonService.EquityChangesLayoutMode.Detailed;

        private readonly int _closingRegHeadType = DaqiqRegHeadKinds.Closing;

        private IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private LayoutControlGroup layoutControlGroup1;
        private RadioGroup RdoLayoutMode;
        private LabelControl LblReportInfo;
        private SimpleButton BtnExportPdf;
        private SimpleButton BtnExport;
        private SimpleButton BtnPrint;
        private GridControl GcMain;
        private GridView GvMain;
        private DateEdit TxtAsOfDate;
        private SimpleButton BtnLoad;
        private GridLookUpEdit CboCurrentYear;
        private GridView gridLookUpEdit1View;
        private CheckEdit ChkHideZeroRows;
        private LayoutControlItem layoutControlItem1;
        private LayoutControlItem layoutControlItem2;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem layoutControlItem7;
        private LayoutControlItem layoutControlItem8;
        private LayoutControlItem layoutControlItem9;
        private LayoutControlItem layoutControlItem10;
        private LayoutControlItem layoutControlItem11;
        private GridLookUpEdit LkpCostCenters;
        private GridView gridView2;
        private LayoutControlItem layoutControlItem12;

        public RptEquityChangesComparison()
        {
            InitializeComponent();
            // layoutControlItem7 hosts BtnExportPdf, so hiding it removes that button from the
            // layout. PDF output is then reached through the export dialog's PDF format.
            layoutControlItem7.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            _fiscalYear = new FiscalYear();
            _service = new EquityChangesComparisonService(_db, _closingRegHeadType);
            InitializeControls();
        }

        /// <summary>
        /// Builds a report from the given arguments rather than from the grid or _dataSource. From
        /// this form it takes only the current _layoutMode.
        /// </summary>
        public XtraReport CreatePackageReport(int fiscalYearId, DateTime asOfDate, int costCenterId, bool official)
        {
            return FinancialStatementPackageReports.CreateEquityChangesReport(fiscalYearId, asOfDate, costCenterId, official, _layoutMode, null);
        }

        /// <summary>
        /// Order matters here. The layout mode and hide-zero defaults are set before their change
        /// handlers are attached, so setup triggers no load. The grid columns are built for the
        /// default Detailed mode.
        /// </summary>
        private void InitializeControls()
        {
            // Defaults to today. LoadDataAsync later clamps this date into the selected fiscal
            // year.
            TxtAsOfDate.DateTime = DateTime.Now.Date;
            ChkHideZeroRows.Checked = true;

            RdoLayoutMode.Properties.Items.Clear();
            // Item values 1 and 2 are not read back. RdoLayoutMode_SelectedIndexChanged uses
            // SelectedIndex: 0 means Detailed and anything else means Condensed.
            RdoLayoutMode.Properties.Items.Add(new RadioGroupItem(
                1, "قائمة التغيرات في حقوق الملكية - تفصيلي"));
            RdoLayoutMode.Properties.Items.Add(new RadioGroupItem(
                2, "قائمة التغيرات في حقوق الملكية - مختصر"));
            RdoLayoutMode.SelectedIndex = 0;

            LoadComboBoxes();
            ApplyGridLayout();
            LoadLkpCostCenter();

            BtnLoad.Click += BtnLoad_Click;
            BtnPrint.Click += BtnPrint_Click;
            BtnExport.Click += BtnExport_Click;
            BtnExportPdf.Click += BtnExportPdf_Click;
            RdoLayoutMode.SelectedIndexChanged += RdoLayoutMode_SelectedIndexChanged;
            ChkHideZeroRows.CheckedChanged += ChkHideZeroRows_CheckedChanged;

            // Cleared last so that only user changes made after construction start a reload.
            _isInitializing = false;
        }

        /// <summary>
        /// Projects the raw fiscal-year rows into the fixed column set the year lookup binds to. A
        /// null source yields the empty six-column table.
        /// </summary>
        private DataTable BuildFiscalYearLookupTable(DataTable source)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("StatusText", typeof(string));
            dt.Columns.Add("StartDate", typeof(DateTime));
            dt.Columns.Add("EndDate", typeof(DateTime));
            dt.Columns.Add("DisplayText", typeof(string));

            if (source == null) return dt;

            foreach (DataRow row in source.Rows)
            {
                int id = Convert.ToInt32(row["id"]);
                string name = Convert.ToString(row["name"]) ?? Localization2.UiStrings.EmptyValueText();
                // Missing start or end dates become DateTime.MinValue. For the end date, that
                // value also marks "unknown" in the open/closed test below.
                DateTime startDate = row["StartDate"] != DBNull.Value ? Convert.ToDateTime(row["StartDate"]).Date : DateTime.MinValue;
                DateTime endDate = row["EndDate"] != DBNull.Value ? Convert.ToDateTime(row["EndDate"]).Date : DateTime.MinValue;

                bool isOpen = false;
                // An explicit IsOpen value wins. Without one, a year counts as open when its end
                // date is today or later. For example, an end date two days ago gives "closed",
                // and a missing end date also stays closed.
                if (source.Columns.Contains("IsOpen") && row["IsOpen"] != DBNull.Value)
                    isOpen = Convert.ToBoolean(row["IsOpen"]);
                else if (endDate != DateTime.MinValue)
                    isOpen = endDate.Date >= DateTime.Today;
                string statusText = isOpen ? "مفتوحة" : "مغلقة";
                // The popup shows the separate columns, but the edit box shows this combined
                // name-plus-status text because it is the DisplayMember.
                string displayText = name + Localization2.UiStrings.PayTypeSeparator() + statusText;

                dt.Rows.Add(id, name, statusText, startDate, endDate, displayText);
            }

            return dt;
        }

        /// <summary>
        /// Binds the year lookup so that its EditValue is the integer id, which LoadDataAsync
        /// converts with Convert.ToInt32.
        /// </summary>
        private void ConfigureGridLookUp(GridLookUpEdit editor, DataTable dataSource)
        {
            editor.Properties.DataSource = dataSource;
            editor.Properties.DisplayMember = "DisplayText";
            editor.Properties.ValueMember = "id";
            editor.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            editor.Properties.PopupFormSize = new Size(650, 320);
            editor.Properties.ImmediatePopup = true;
            editor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;

            var view = editor.Properties.View;
            // Columns are cleared and only four are added back, so the id and DisplayText checks
            // at the end normally find nothing to hide.
            view.Columns.Clear();
            view.OptionsView.ShowAutoFilterRow = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsBehavior.Editable = false;
            view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.RowHeight = 28;

            view.Columns.AddVisible("name", "اسم السنة").Width = 180;
            view.Columns.AddVisible("StatusText", "الحالة").Width = 90;
            view.Columns.AddVisible("StartDate", "تاريخ البداية").Width = 120;
            view.Columns.AddVisible("EndDate", "تاريخ النهاية").Width = 120;

            view.Columns["StartDate"].DisplayFormat.FormatType = FormatType.DateTime;
            view.Columns["StartDate"].DisplayFormat.FormatString = "yyyy-MM-dd";

            view.Columns["EndDate"].DisplayFormat.FormatType = FormatType.DateTime;
            view.Columns["EndDate"].DisplayFormat.FormatString = "yyyy-MM-dd";

            if (view.Columns["DisplayText"] != null) view.Columns["DisplayText"].Visible = false;
            if (view.Columns["id"] != null) view.Columns["id"].Visible = false;
        }

        /// <summary>
        /// Errors are logged and shown, leaving CboCurrentYear.EditValue null. In that case
        /// LoadDataAsync asks the user to pick a year instead of loading.
        /// </summary>
        private void LoadComboBoxes()
        {
            try
            {
                var allYears = _fiscalYear.GetAll();
                var yearLookupTable = BuildFiscalYearLookupTable(allYears);

                ConfigureGridLookUp(CboCurrentYear, yearLookupTable);

                if (yearLookupTable.Rows.Count > 0)
                {
                    // Uses the configured active year when it is positive, otherwise the first
                    // row. The configured id is not checked against the table.
                    _currentYearId = global::App.AppSettings2.Default.ActiveFiscalYearID > 0
                        ? global::App.AppSettings2.Default.ActiveFiscalYearID
                        : Convert.ToInt32(yearLookupTable.Rows[0]["id"]);

                    CboCurrentYear.EditValue = _currentYearId;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, nameof(LoadComboBoxes), Name, null,
                    "تحميل السنوات المالية", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تحميل البيانات.", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ApplyGridLayout()
        {
            if (_layoutMode == EquityChangesComparisonService.EquityChangesLayoutMode.Detailed)
            {
                BuildDetailedLayout();
                return;
            }

            BuildCondensedLayout();
        }

        /// <summary>
        /// Rebuilds every grid column inside BeginUpdate/EndUpdate so the view repaints once. It is
        /// called again on each layout switch.
        /// </summary>
        private void BuildDetailedLayout()
        {
            var view = GvMain;
            view.BeginUpdate();

            view.Columns.Clear();
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = false;
            view.OptionsView.RowAutoHeight = true;
            view.OptionsView.ShowIndicator = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            // Detaching before re-attaching below keeps exactly one subscription for each handler,
            // however many times the layout is rebuilt.
            view.RowStyle -= GvMain_RowStyle;
            view.CustomColumnDisplayText -= GvMain_CustomColumnDisplayText;

            GcMain.RightToLeft = System.Windows.Forms.RightToLeft.Yes;

            view.Columns.AddVisible("item_name", "البند").Width = 270;

            var equityColumn = view.Columns.AddVisible("total_equity", "إجمالي الملكية");
            equityColumn.Width = 90;
            // FormatType None leaves this column's text to GvMain_CustomColumnDisplayText, which
            // lists total_equity among its numeric fields.
            equityColumn.DisplayFormat.FormatType = FormatType.None;

            AddDetailedAmountColumn(view, "share_capital", "رأس المال", 115);
            AddDetailedAmountColumn(view, "retained_earnings", "الأرباح المبقاة", 120);
            AddDetailedAmountColumn(view, "statutory_reserve", "احتياطي إلزامي", 105);
            AddDetailedAmountColumn(view, "general_reserve", "الاحتياطيات الأخرى", 95);
            AddDetailedAmountColumn(view, "fvoci_revaluation", "فروق فوركس", 105);
            AddDetailedAmountColumn(view, "other_reserves", "حقوق غير مسيطرة", 105);
            AddDetailedAmountColumn(view, "actuarial_reserves", "احتياطي تقييم 1", 120);
            AddDetailedAmountColumn(view, "treasury_shares", "احتياطي تقييم 2", 130);
            AddDetailedAmountColumn(view, "other_comprehensive_income", "احتياطي تقييم 3", 130);
            AddDetailedAmountColumn(view, "net_income", "الصافي الحالي", 115);

            // These hidden fields are present so GvMain_RowStyle can read the row flags through
            // GetRowCellValue. ApplyHideZeroColumns relies on the same pattern.
            view.Columns.AddField("sort_order").Visible = false;
            view.Columns.AddField("is_grand_total").Visible = false;
            view.Columns.AddField("is_summary_row").Visible = false;
            view.Columns.AddField("can_hide_when_zero").Visible = false;

            view.RowStyle += GvMain_RowStyle;
            ArabicReportLayoutHelper.ApplyGridLayout(view);
            view.CustomColumnDisplayText += GvMain_CustomColumnDisplayText;
            ArabicReportLayoutHelper.ApplyGridLayout(view);

            view.EndUpdate();
        }

        /// <summary>
        /// Condensed columns come in base_ and current_ groups plus a total. Unlike the detailed
        /// layout, it has no can_hide_when_zero field.
        /// </summary>
        private void BuildCondensedLayout()
        {
            var view = GvMain;
            view.BeginUpdate();

            view.Columns.Clear();
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = false;
            view.OptionsView.RowAutoHeight = true;
            view.OptionsView.ShowIndicator = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.RowStyle -= GvMain_RowStyle;
            view.CustomColumnDisplayText -= GvMain_CustomColumnDisplayText;

            GcMain.RightToLeft = System.Windows.Forms.RightToLeft.Yes;

            view.Columns.AddVisible("item_name", "البند").Width = 320;
            AddDetailedAmountColumn(view, "base_paid_in_capital", "رأس المال", 120);
            AddDetailedAmountColumn(view, "base_reserves_retained", "جميع الاحتياطيات", 120);
            AddDetailedAmountColumn(view, "base_net_income_total", "جميع الأرباح", 120);
            AddDetailedAmountColumn(view, "current_paid_in_capital", "رأس المال", 120);
            AddDetailedAmountColumn(view, "current_reserves_retained", "الاحتياطيات", 120);
            AddDetailedAmountColumn(view, "current_net_income_total", "جميع الأرباح", 120);
            AddDetailedAmountColumn(view, "total_equity", "إجمالي حقوق الملكية", 120);

            view.Columns.AddField("sort_order").Visible = false;
            view.Columns.AddField("is_grand_total").Visible = false;
            view.Columns.AddField("is_summary_row").Visible = false;
            view.RowStyle += GvMain_RowStyle;
            ArabicReportLayoutHelper.ApplyGridLayout(view);
            view.CustomColumnDisplayText += GvMain_CustomColumnDisplayText;
            ArabicReportLayoutHelper.ApplyGridLayout(view);

            view.EndUpdate();
        }

        /// <summary>
        /// Sets a numeric format string. For every field named in GvMain_CustomColumnDisplayText,
        /// the display text is replaced by that handler anyway.
        /// </summary>
        private static void AddDetailedAmountColumn(GridView view, string fieldName, string caption, int width)
        {
            var col = view.Columns.AddVisible(fieldName, caption);
            col.Width = width;
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
        }

        /// <summary>
        /// Reads the hide-zero flag that the service stores in the table's ExtendedProperties. If
        /// there is no table, no key, or a non-bool value, the method returns without touching any
        /// column.
        /// </summary>
        private void ApplyHideZeroColumns()
        {
            object hideZeroValue = _dataSource != null && _dataSource.ExtendedProperties.ContainsKey(EquityChangesComparisonService.HideZeroRowsPropertyKey)
                ? _dataSource.ExtendedProperties[EquityChangesComparisonService.HideZeroRowsPropertyKey]
                : null;

            if (!(hideZeroValue is bool hideZeroState))
                return;

            // Each layout contains only one of these two fields: Detailed has
            // other_comprehensive_income and Condensed has current_net_income_total. The null
            // check skips the missing one. A stored true makes the present column visible, and
            // false hides it.
            string[] summaryColumns = { "current_net_income_total", "other_comprehensive_income" };
            foreach (string fieldName in summaryColumns)
            {
                GridColumn col = GvMain.Columns[fieldName];
                if (col != null)
                    col.Visible = hideZeroState;
            }
        }

        /// <summary>
        /// item_name keeps its raw text. Null and DBNull values in any other column show the
        /// empty-value text.
        /// </summary>
        private void GvMain_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column.FieldName == "item_name") return;

            if (e.Value == null || e.Value == DBNull.Value)
            {
                e.DisplayText = Localization2.UiStrings.EmptyValueText();
                return;
            }

            string[] numericColumns = {
                "total_equity", "share_capital", "retained_earnings", "statutory_reserve",
                "general_reserve", "fvoci_revaluation", "other_reserves", "actuarial_reserves",
                "treasury_shares", "other_comprehensive_income", "net_income",
                "base_paid_in_capital", "base_reserves_retained", "base_net_income_total",
                "current_paid_in_capital", "current_reserves_retained", "current_net_income_total"
            };

            if (numericColumns.Contains(e.Column.FieldName))
            {
                // Values are parsed from their current-culture string form. Text that fails to
                // parse keeps the grid's default display.
                if (decimal.TryParse(e.Value.ToString(), out decimal val))
                {
                    if (val == 0) { e.DisplayText = Localization2.UiStrings.EmptyValueText(); return; }
                    // Zero shows as the empty-value text. A negative value shows its absolute
                    // amount, grouped with up to four decimals, plus a bracketed suffix. For
                    // example, -1234.5 becomes "1,234.5" followed by the suffix, and 2000 becomes
                    // "2,000".
                    e.DisplayText = val < 0 ? string.Format("{0:#,##0.####} (سحب)", Math.Abs(val))
                                           : string.Format("{0:#,##0.####}", val);
                }
            }
        }

        private void GvMain_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so the flag lookups below are skipped for them.
            if (e.RowHandle < 0) return;
            var view = sender as GridView;
            if (view == null) return;

            bool isGrand = view.GetRowCellValue(e.RowHandle, "is_grand_total") != DBNull.Value
                           && Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, "is_grand_total"));
            bool isSummary = view.GetRowCellValue(e.RowHandle, "is_summary_row") != DBNull.Value
                             && Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, "is_summary_row"));

            // When a row carries both flags, the summary styling wins because it is tested first.
            // HighPriority lets these appearances override the view's default row styling.
            if (isSummary)
            {
                e.Appearance.Font = new Font("Arial", 9.5f, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(225, 235, 248);
                e.Appearance.ForeColor = Color.Navy;
                e.HighPriority = true;
            }
            else if (isGrand)
            {
                e.Appearance.Font = new Font("Arial", 9.25f, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(242, 246, 252);
                e.Appearance.ForeColor = Color.Black;
                e.HighPriority = true;
            }
        }

        /// <summary>
        /// Adds a synthetic "all cost centers" row with id 0 at the top unless the table already
        /// has one. This makes EditValue 0 selectable and displayable.
        /// </summary>
        private void LoadLkpCostCenter()
        {
            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Convert.ToInt32 runs on every row's id, so the id column must hold
                // integer-convertible values.
                if (!xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r => Convert.ToInt32(r["id"]) == 0))
                {
                    DataRow newRow = xCostCenter.Dt_Get_Lkp.NewRow();
                    newRow["id"] = 0;
                    newRow["name"] = "كل مراكز التكلفة";
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains("ParentId"))
                        newRow["ParentId"] = DBNull.Value;
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(newRow, 0);
                }
            }

            ConfigureLookUpEdit(LkpCostCenters, xCostCenter.Dt_Get_Lkp, "name", "id");

            // Removing before adding keeps exactly one handler if this method runs more than once.
            LkpCostCenters.EditValueChanged -= LkpCostCenters_EditValueChanged;
            LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;

            // Raises EditValueChanged during construction. The handler records the selection but
            // returns before loading because _isInitializing is still true.
            LkpCostCenters.EditValue = 0;
            _selectedCenterId = 0;
            _selectedCenterName = "كل مراكز التكلفة";
        }

        /// <summary>
        /// PopulateViewColumns creates one popup column per data-source column. The code then hides
        /// the value column and renames the name and ParentId captions when they exist.
        /// </summary>
        private void ConfigureLookUpEdit(GridLookUpEdit editor, DataTable dataSource, string displayMember, string valueMember)
        {
            editor.Properties.DataSource = dataSource;
            editor.Properties.DisplayMember = displayMember;
            editor.Properties.ValueMember = valueMember;
            editor.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            editor.Properties.PopupSizeable = false;
            editor.Properties.PopulateViewColumns();

            var view = editor.Properties.View;
            if (view != null)
            {
                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;

                if (view.Columns["ParentId"] != null)
                    view.Columns["ParentId"].Caption = "المستوى الأعلى";

                if (view.Columns["name"] != null)
                    view.Columns["name"].Caption = "اسم مركز التكلفة";

                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ColumnAutoWidth = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            }
        }

        /// <summary>
        /// Resets to "all centers" first, then overwrites the id from EditValue and the name from
        /// the displayed text. A non-integer EditValue therefore leaves the id at 0. Being async
        /// void, the method catches and reports its own exceptions.
        /// </summary>
        private async void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            try
            {
                _selectedCenterId = 0;
                _selectedCenterName = "كل مراكز التكلفة";

                if (LkpCostCenters.EditValue != null && int.TryParse(LkpCostCenters.EditValue.ToString(), out int centerId))
                    _selectedCenterId = centerId;

                if (!string.IsNullOrWhiteSpace(LkpCostCenters.Text))
                    _selectedCenterName = LkpCostCenters.Text.Trim();

                if (_isInitializing) return;

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, nameof(LkpCostCenters_EditValueChanged), Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, nameof(BtnLoad_Click), Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The grid is rebuilt for the new mode before reloading, so the new columns exist when the
        /// table is bound. During an active load, only the columns change and no second load
        /// starts.
        /// </summary>
        private async void RdoLayoutMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                _layoutMode = RdoLayoutMode.SelectedIndex == 0
                    ? EquityChangesComparisonService.EquityChangesLayoutMode.Detailed
                    : EquityChangesComparisonService.EquityChangesLayoutMode.Condensed;
                ApplyGridLayout();
                if (!_isLoading)
                    await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, nameof(RdoLayoutMode_SelectedIndexChanged), Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private async void ChkHideZeroRows_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (_isLoading) return;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, nameof(ChkHideZeroRows_CheckedChanged), Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The reentry flag is set before the first await, so events raised during the load return
        /// early. The previous token is cancelled and replaced.
        /// </summary>
        private async Task LoadDataAsync()
        {
            if (_isLoading) return;
            if (CboCurrentYear.EditValue == null)
            {
                MessageBox.Show("الرجاء اختيار السنة المالية.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _isLoading = true;
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Disables every filter and action control until the finally block re-enables them.
            // This also blocks print and export against a half-loaded table.
            SetReportInteractive(false);

            IOverlaySplashScreenHandle overlay = DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(GcMain);
            try
            {
                // UI values are copied into fields and locals on the UI thread here because the
                // worker below must not touch the controls.
                _currentYearId = Convert.ToInt32(CboCurrentYear.EditValue);
                _asOfDate = MelroliaReportDateGuard.ClampToFiscalYear(TxtAsOfDate.DateTime.Date, _currentYearId, TxtAsOfDate);
                bool hideZero = ChkHideZeroRows.Checked;

                // The query and then the reconciliation run in sequence on a pool thread. An
                // exception from either one skips the binding, so _dataSource keeps the previous
                // result.
                var loadTask = Task.Run(() =>
                {
                    // The token is checked once at the start and then handed to reconciliation.
                    // Cancelling after the query has begun does not stop the query itself.
                    ct.ThrowIfCancellationRequested();
                    var result = _service.GetEquityChangesStatement(_currentYearId, _asOfDate, _selectedCenterId, hideZero, _layoutMode);
                    ReconcileReport(FinancialStatementKind.EquityChanges, result, new ReconciliationScope
                    {
                        FiscalYearId = _currentYearId, AsOf = _asOfDate, CostCenterId = _selectedCenterId
                    }, ct);
                    return result;
                }, ct);

                // _dataSource is replaced only after a successful load.
                _dataSource = await loadTask;

                GcMain.DataSource = _dataSource;
                // Runs after binding because it reads the hide-zero flag stored on the new table.
                ApplyHideZeroColumns();

                UpdateLabelReport();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, nameof(LoadDataAsync), Name, null,
                    "تحميل قائمة التغيرات في حقوق الملكية", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تحميل البيانات.", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (overlay != null)
                    DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(overlay);

                SetReportInteractive(true);
                _isLoading = false;
            }
        }

        /// <summary>
        /// Also sets the form's Text, which later serves as the export title and the analytical
        /// print title.
        /// </summary>
        private void UpdateLabelReport()
        {
            string template = _layoutMode == EquityChangesComparisonService.EquityChangesLayoutMode.Detailed
                ? "قائمة التغيرات في حقوق الملكية - تفصيلي"
                : "قائمة التغيرات في حقوق الملكية - مختصر";
            Text = template;

            DateTime fiscalStart = _service.GetFiscalYearStartDate(_currentYearId);
            // A positive id adds the selected center's name. 0 produces the all-centers wording.
            string centerLabel = _selectedCenterId > 0 ? $"لمركز التكلفة: {_selectedCenterName}" : "لجميع مراكز التكلفة";
            string reportInfo = "للفترة من " + MelroliaFormats.FormatDate(fiscalStart)
                              + " إلى " + MelroliaFormats.FormatDate(_asOfDate) + centerLabel;

            // Receives the loaded table along with the period text, so the label's final content
            // depends on the helper's check of that data.
            AccountingValidationUiHelper.ApplyStatus(LblReportInfo, _dataSource, reportInfo);
        }

        private void SetReportInteractive(bool isEnabled)
        {
            CboCurrentYear.Enabled = isEnabled;
            TxtAsOfDate.Enabled = isEnabled;
            ChkHideZeroRows.Enabled = isEnabled;
            RdoLayoutMode.Enabled = isEnabled;
            LkpCostCenters.Enabled = isEnabled;
            BtnLoad.Enabled = isEnabled;
            BtnPrint.Enabled = isEnabled;
            BtnExport.Enabled = isEnabled;
            BtnExportPdf.Enabled = isEnabled;
        }

        /// <summary>
        /// Previews a fresh report built from _dataSource. The report is disposed as soon as
        /// Preview returns.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للطباعة.",
                    "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var template = AskPrintTemplate();
                // AskPrintTemplate returns 0 when the dialog is dismissed.
                if (template == 0) return; // ألغى المستخدم اختيار النمط

                using (var report = BuildEquityReport(template))
                {
                    MelroliaReportLaunch.Preview(report, "قائمة التغيرات في حقوق الملكية");
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, nameof(BtnPrint_Click), Name, null,
                    "طباعة قائمة التغيرات في حقوق الملكية", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء الطباعة.", "طباعة", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The export-permission check runs first. The dialog defaults to Official and shows the
        /// block reason derived from the current data. PDF goes through the template builder, and
        /// every other format exports the on-screen grid as currently laid out.
        /// </summary>
        private async void BtnExport_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.",
                    "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                if (!MelroliaPrintCenterService.EnsureCanExport(this)) return;

                var selection = MelroliaPrintChoiceDialog.AskExport(this, MelroliaPrintTemplate.Official, null, Text,
                    new MelroliaExportOptions
                    {
                        Formats = MelroliaExportFormats.Grid,
                        Text = MelroliaPrintChoiceText.ForOfficialGate(FinancialStatementOfficialGate.BlockReason(_dataSource))
                    });
                if (selection.IsCancelled) return;

                if (selection.Format == MelroliaExportFormat.Pdf)
                {
                    await ExportPdfFromTemplateAsync(selection.TemplateAs<ReportTemplate2>());
                    return;
                }

                // Unlike PDF, this path exports GcMain directly, so hidden columns and display
                // text follow the grid's current state.
                ClsMain.Instance.ExportToExel(Text, GcMain, this, format: selection.Format);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, nameof(BtnExport_Click), Name, null,
                    "تصدير قائمة التغيرات في حقوق الملكية", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء التصدير.", "تصدير",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// ExportPdfFromTemplateAsync catches and reports its own errors, so this method's catch
        /// mainly covers the template dialog.
        /// </summary>
        private async void BtnExportPdf_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.",
                    "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var template = AskPrintTemplate();
                if (template == 0) return;

                await ExportPdfFromTemplateAsync(template);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, nameof(BtnExportPdf_Click), Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The suggested file name joins the layout-mode label, the template label and a
        /// yyyyMMdd_HHmmss timestamp. Cancelling the save dialog returns before any overlay is
        /// shown.
        /// </summary>
        private async Task ExportPdfFromTemplateAsync(ReportTemplate2 template)
        {
            try
            {
                using (var saveFileDialog = new SaveFileDialog
                {
                    Filter = "PDF Files (*.pdf)|*.pdf",
                    Title = "حفظ ملف PDF",
                    FileName = string.Format(
                        "{0}_{1}_{2:yyyyMMdd_HHmmss}.pdf",
                        _layoutMode == EquityChangesComparisonService.EquityChangesLayoutMode.Detailed
                            ? "تغيرات_حقوق_الملكية_تفصيلي"
                            : "تغيرات_حقوق_الملكية_مختصر",
                        template == ReportTemplate2.Official ? "رسمي" : "تحليلي",
                        DateTime.Now)
                })
                {
                    if (saveFileDialog.ShowDialog() != DialogResult.OK)
                        return;

                    // The request reads Text and LblReportInfo.Text, so it is built here on the UI
                    // thread. The worker receives only these captured values.
                    var printRequest = BuildEquityChangesPrintRequest(template);
                    var printSource = _dataSource;
                    string filePath = saveFileDialog.FileName;

                    _overlay = DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(GcMain);
                    await Task.Run(() => BuildAndExportEquityChanges(filePath, printSource, printRequest));
                    MessageBox.Show("تم تصدير الملف بنجاح.", "تم الحفظ",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, nameof(ExportPdfFromTemplateAsync), Name, null,
                    "تصدير قائمة التغيرات في حقوق الملكية إلى PDF", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تصدير ملف PDF.", "تصدير PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Closes the overlay whether the export succeeded or failed, then clears the
                // field.
                if (_overlay != null)
                    DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
            }
        }

        /// <summary>
        /// Empty or null results are skipped. The method opens and disposes its own DatabaseAccess
        /// rather than using the form's _db. Any exception reaches LoadDataAsync and fails the
        /// load.
        /// </summary>
        private static void ReconcileReport(FinancialStatementKind kind, DataTable data, ReconciliationScope scope, CancellationToken ct)
        {
            if (data == null || data.Rows.Count == 0) return;

            using (DatabaseAccess db = new DatabaseAccess())
            {
                new FinancialStatementsCrossCheckService(db).ReconcileStatement(kind, data, scope, ct);
            }
        }

        /// <summary>
        /// Defaults to Official and passes the block reason computed from the current _dataSource
        /// to the dialog text.
        /// </summary>
        private ReportTemplate2 AskPrintTemplate()
        {
            return MelroliaPrintChoiceDialog.AskTemplate<ReportTemplate2>(this, ReportTemplate2.Official, null, null,
                MelroliaPrintChoiceText.ForOfficialGate(FinancialStatementOfficialGate.BlockReason(_dataSource)));
        }

        /// <summary>
        /// Static and driven only by its parameters, so it can run on the worker thread. Output
        /// guards are applied before the PDF is written.
        /// </summary>
        private static void BuildAndExportEquityChanges(string filePath, DataTable data, EquityChangesPrintRequest printRequest)
        {
            using (var report = EquityChangesReportBuilder.Build(data, printRequest))
            {
                MelroliaPrintCenterService.ApplyOutputGuards(report, "قائمة التغيرات في حقوق الملكية");
                report.ExportToPdf(filePath);
            }
        }

        /// <summary>
        /// Returns an undisposed report, so the caller must dispose it; BtnPrint_Click does this
        /// with a using block.
        /// </summary>
        private DevExpress.XtraReports.UI.XtraReport BuildEquityReport(ReportTemplate2 template)
        {
            return EquityChangesReportBuilder.Build(_dataSource, BuildEquityChangesPrintRequest(template));
        }

        private EquityChangesPrintRequest BuildEquityChangesPrintRequest(ReportTemplate2 template)
        {
            // Any value other than Analytical, including 0, is treated as official.
            bool isOfficial = template != ReportTemplate2.Analytical;

            // Analytical requests carry the screen title and info label. Official requests carry
            // only the formal statement title. Both carry the configured company name.
            return new EquityChangesPrintRequest(
                isOfficial ? StatementPrintTemplate.Official : StatementPrintTemplate.Analytical,
                _layoutMode,
                isOfficial ? null : Text,
                isOfficial ? null : LblReportInfo.Text,
                isOfficial ? BuildOfficialStatementTitle() : null,
                global::App.AppSettings2.Default.ComName);
        }

        /// <summary>
        /// Uses the "year ended" wording only when the as-of date equals the fiscal year's end
        /// date. For example, if the year ends on its last day and the as-of date matches, the
        /// title says "year ended on" that date. A mid-year as-of date, or no end date, gives a
        /// "from start to as-of" period title.
        /// </summary>
        private string BuildOfficialStatementTitle()
        {
            DateTime fiscalStart = _service.GetFiscalYearStartDate(_currentYearId).Date;
            DateTime? fiscalEnd = _service.GetFiscalYearEndDate(_currentYearId);

            if (fiscalEnd.HasValue && _asOfDate.Date == fiscalEnd.Value.Date)
            {
                return "قائمة التغيرات في حقوق الملكية للسنة المنتهية في " + MelroliaFormats.FormatDate(_asOfDate);
            }

            return "قائمة التغيرات في حقوق الملكية للفترة من "
                   + MelroliaFormats.FormatDate(fiscalStart)
                   + " إلى "
                   + MelroliaFormats.FormatDate(_asOfDate);
        }

        /// <summary>
        /// Cancels the current load token. Per LoadDataAsync, this stops only work that has not
        /// passed the token check.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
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
        /// Creates and places the controls: the options group with the layout radio, year, date,
        /// cost center, hide-zero and buttons, then the info label and the grid below it. Each
        /// component's BeginInit/EndInit pair brackets the property setup.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            RdoLayoutMode = new RadioGroup();
            LblReportInfo = new LabelControl();
            BtnExportPdf = new SimpleButton();
            BtnExport = new SimpleButton();
            BtnPrint = new SimpleButton();
            GcMain = new GridControl();
            GvMain = new GridView();
            TxtAsOfDate = new DateEdit();
            BtnLoad = new SimpleButton();
            CboCurrentYear = new GridLookUpEdit();
            gridLookUpEdit1View = new GridView();
            ChkHideZeroRows = new CheckEdit();
            LkpCostCenters = new GridLookUpEdit();
            gridView2 = new GridView();
            Root = new LayoutControlGroup();
            layoutControlGroup1 = new LayoutControlGroup();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
            layoutControlItem1 = new LayoutControlItem();
            layoutControlItem8 = new LayoutControlItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem6 = new LayoutControlItem();
            layoutControlItem7 = new LayoutControlItem();
            layoutControlItem12 = new LayoutControlItem();
            layoutControlItem9 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            ((ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((ISupportInitialize)RdoLayoutMode.Properties).BeginInit();
            ((ISupportInitialize)GcMain).BeginInit();
            ((ISupportInitialize)GvMain).BeginInit();
            ((ISupportInitialize)TxtAsOfDate.Properties).BeginInit();
            ((ISupportInitialize)TxtAsOfDate.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)CboCurrentYear.Properties).BeginInit();
            ((ISupportInitialize)gridLookUpEdit1View).BeginInit();
            ((ISupportInitialize)ChkHideZeroRows.Properties).BeginInit();
            ((ISupportInitialize)LkpCostCenters.Properties).BeginInit();
            ((ISupportInitialize)gridView2).BeginInit();
            ((ISupportInitialize)Root).BeginInit();
            ((ISupportInitialize)layoutControlGroup1).BeginInit();
            ((ISupportInitialize)layoutControlItem10).BeginInit();
            ((ISupportInitialize)layoutControlItem2).BeginInit();
            ((ISupportInitialize)layoutControlItem1).BeginInit();
            ((ISupportInitialize)layoutControlItem8).BeginInit();
            ((ISupportInitialize)layoutControlItem4).BeginInit();
            ((ISupportInitialize)layoutControlItem5).BeginInit();
            ((ISupportInitialize)layoutControlItem6).BeginInit();
            ((ISupportInitialize)layoutControlItem7).BeginInit();
            ((ISupportInitialize)layoutControlItem12).BeginInit();
            ((ISupportInitialize)layoutControlItem9).BeginInit();
            ((ISupportInitialize)layoutControlItem11).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(RdoLayoutMode);
            layoutControl1.Controls.Add(LblReportInfo);
            layoutControl1.Controls.Add(BtnExportPdf);
            layoutControl1.Controls.Add(BtnExport);
            layoutControl1.Controls.Add(BtnPrint);
            layoutControl1.Controls.Add(GcMain);
            layoutControl1.Controls.Add(TxtAsOfDate);
            layoutControl1.Controls.Add(BtnLoad);
            layoutControl1.Controls.Add(CboCurrentYear);
            layoutControl1.Controls.Add(ChkHideZeroRows);
            layoutControl1.Controls.Add(LkpCostCenters);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1400, 780);
            layoutControl1.TabIndex = 0;
            // 
            // RdoLayoutMode
            // 
            RdoLayoutMode.EditValue = 1;
            RdoLayoutMode.Location = new Point(26, 48);
            RdoLayoutMode.Name = "RdoLayoutMode";
            RdoLayoutMode.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            RdoLayoutMode.Properties.Appearance.Options.UseFont = true;
            RdoLayoutMode.Properties.BorderStyle = BorderStyles.NoBorder;
            RdoLayoutMode.Size = new Size(1348, 36);
            RdoLayoutMode.StyleController = layoutControl1;
            RdoLayoutMode.TabIndex = 21;
            // 
            // LblReportInfo
            // 
            LblReportInfo.Appearance.Font = new Font("Arial", 10f, FontStyle.Bold);
            LblReportInfo.Appearance.ForeColor = Color.FromArgb(0, 0, 150);
            LblReportInfo.Appearance.Options.UseFont = true;
            LblReportInfo.Appearance.Options.UseForeColor = true;
            LblReportInfo.AutoSizeMode = LabelAutoSizeMode.None;
            LblReportInfo.Location = new Point(16, 180);
            LblReportInfo.Name = "LblReportInfo";
            LblReportInfo.Size = new Size(1368, 21);
            LblReportInfo.StyleController = layoutControl1;
            LblReportInfo.TabIndex = 20;
            // 
            // BtnExportPdf
            // 
            BtnExportPdf.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnExportPdf.Appearance.Options.UseFont = true;
            BtnExportPdf.Location = new Point(26, 134);
            BtnExportPdf.Name = "BtnExportPdf";
            BtnExportPdf.Size = new Size(314, 30);
            BtnExportPdf.StyleController = layoutControl1;
            BtnExportPdf.TabIndex = 8;
            BtnExportPdf.Text = "تصدير PDF";
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(346, 134);
            BtnExport.Name = "BtnExport";
            BtnExport.Size = new Size(319, 30);
            BtnExport.StyleController = layoutControl1;
            BtnExport.TabIndex = 7;
            BtnExport.Text = "تصدير";
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(671, 134);
            BtnPrint.Name = "BtnPrint";
            BtnPrint.Size = new Size(333, 30);
            BtnPrint.StyleController = layoutControl1;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = "طباعة";
            // 
            // GcMain
            // 
            GcMain.Location = new Point(16, 207);
            GcMain.MainView = GvMain;
            GcMain.Name = "GcMain";
            GcMain.Size = new Size(1368, 557);
            GcMain.TabIndex = 5;
            GcMain.ViewCollection.AddRange(new BaseView[] { GvMain });
            // 
            // GvMain
            // 
            GvMain.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            GvMain.Appearance.HeaderPanel.Options.UseFont = true;
            GvMain.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            GvMain.Appearance.Row.Options.UseFont = true;
            GvMain.GridControl = GcMain;
            GvMain.Name = "GvMain";
            GvMain.OptionsBehavior.ReadOnly = true;
            GvMain.OptionsView.ShowGroupPanel = false;
            // 
            // TxtAsOfDate
            // 
            TxtAsOfDate.EditValue = null;
            TxtAsOfDate.Location = new Point(671, 90);
            TxtAsOfDate.Name = "TxtAsOfDate";
            TxtAsOfDate.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            TxtAsOfDate.Properties.Appearance.Options.UseFont = true;
            TxtAsOfDate.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtAsOfDate.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtAsOfDate.Properties.MaskSettings.Set("mask", "d");
            TxtAsOfDate.Size = new Size(255, 38);
            TxtAsOfDate.StyleController = layoutControl1;
            TxtAsOfDate.TabIndex = 4;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(1010, 134);
            BtnLoad.Name = "BtnLoad";
            BtnLoad.Size = new Size(364, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 3;
            BtnLoad.Text = "عرض";
            // 
            // CboCurrentYear
            // 
            CboCurrentYear.Location = new Point(1010, 90);
            CboCurrentYear.Name = "CboCurrentYear";
            CboCurrentYear.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            CboCurrentYear.Properties.Appearance.Options.UseFont = true;
            CboCurrentYear.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            CboCurrentYear.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            CboCurrentYear.Properties.PopupView = gridLookUpEdit1View;
            CboCurrentYear.Size = new Size(286, 38);
            CboCurrentYear.StyleController = layoutControl1;
            CboCurrentYear.TabIndex = 5;
            // 
            // gridLookUpEdit1View
            // 
            gridLookUpEdit1View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = "gridLookUpEdit1View";
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // ChkHideZeroRows
            // 
            ChkHideZeroRows.Location = new Point(26, 90);
            ChkHideZeroRows.Name = "ChkHideZeroRows";
            ChkHideZeroRows.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            ChkHideZeroRows.Properties.Appearance.Options.UseFont = true;
            ChkHideZeroRows.Properties.Caption = "إخفاء الصفوف الصفرية";
            ChkHideZeroRows.Size = new Size(316, 27);
            ChkHideZeroRows.StyleController = layoutControl1;
            ChkHideZeroRows.TabIndex = 9;
            // 
            // LkpCostCenters
            // 
            LkpCostCenters.Location = new Point(348, 90);
            LkpCostCenters.Name = "LkpCostCenters";
            LkpCostCenters.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            LkpCostCenters.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCostCenters.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpCostCenters.Properties.PopupSizeable = false;
            LkpCostCenters.Properties.PopupView = gridView2;
            LkpCostCenters.Size = new Size(252, 38);
            LkpCostCenters.StyleController = layoutControl1;
            LkpCostCenters.TabIndex = 25;
            // 
            // gridView2
            // 
            gridView2.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView2.Name = "gridView2";
            gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView2.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup1, layoutControlItem9, layoutControlItem11 });
            Root.Name = "Root";
            Root.Size = new Size(1400, 780);
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.AppearanceGroup.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup1.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup1.GroupStyle = GroupStyle.Light;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] { layoutControlItem10, layoutControlItem2, layoutControlItem1, layoutControlItem8, layoutControlItem4, layoutControlItem5, layoutControlItem6, layoutControlItem7, layoutControlItem12 });
            layoutControlGroup1.Location = new Point(0, 0);
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup1.Size = new Size(1374, 164);
            layoutControlGroup1.Text = "خيارات التقرير";
            // 
            // layoutControlItem10
            // 
            layoutControlItem10.Control = RdoLayoutMode;
            layoutControlItem10.Location = new Point(0, 0);
            layoutControlItem10.Name = "layoutControlItem10";
            layoutControlItem10.Size = new Size(1354, 42);
            layoutControlItem10.TextSize = new Size(0, 0);
            layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = CboCurrentYear;
            layoutControlItem2.Location = new Point(984, 42);
            layoutControlItem2.Name = "layoutControlItem2";
            layoutControlItem2.Size = new Size(370, 44);
            layoutControlItem2.Text = "السنة المالية";
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = TxtAsOfDate;
            layoutControlItem1.Location = new Point(645, 42);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Size = new Size(339, 44);
            layoutControlItem1.Text = "حتى تاريخ";
            // 
            // layoutControlItem8
            // 
            layoutControlItem8.Control = ChkHideZeroRows;
            layoutControlItem8.Location = new Point(0, 42);
            layoutControlItem8.Name = "layoutControlItem8";
            layoutControlItem8.Size = new Size(322, 44);
            layoutControlItem8.TextSize = new Size(0, 0);
            layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.Control = BtnLoad;
            layoutControlItem4.Location = new Point(984, 86);
            layoutControlItem4.Name = "layoutControlItem4";
            layoutControlItem4.Size = new Size(370, 36);
            layoutControlItem4.TextSize = new Size(0, 0);
            layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = BtnPrint;
            layoutControlItem5.Location = new Point(645, 86);
            layoutControlItem5.Name = "layoutControlItem5";
            layoutControlItem5.Size = new Size(339, 36);
            layoutControlItem5.TextSize = new Size(0, 0);
            layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            layoutControlItem6.Control = BtnExport;
            layoutControlItem6.Location = new Point(320, 86);
            layoutControlItem6.Name = "layoutControlItem6";
            layoutControlItem6.Size = new Size(325, 36);
            layoutControlItem6.TextSize = new Size(0, 0);
            layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = BtnExportPdf;
            layoutControlItem7.Location = new Point(0, 86);
            layoutControlItem7.Name = "layoutControlItem7";
            layoutControlItem7.Size = new Size(320, 36);
            layoutControlItem7.TextSize = new Size(0, 0);
            layoutControlItem7.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            layoutControlItem12.Control = LkpCostCenters;
            layoutControlItem12.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem12.CustomizationFormText = "مركز التكلفة";
            layoutControlItem12.Location = new Point(322, 42);
            layoutControlItem12.Name = "layoutControlItem12";
            layoutControlItem12.Size = new Size(323, 44);
            layoutControlItem12.Text = "مركز التكلفة";
            layoutControlItem12.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem12.TextToControlDistance = 5;
            // 
            // layoutControlItem9
            // 
            layoutControlItem9.Control = LblReportInfo;
            layoutControlItem9.Location = new Point(0, 164);
            layoutControlItem9.MaxSize = new Size(0, 27);
            layoutControlItem9.MinSize = new Size(20, 27);
            layoutControlItem9.Name = "layoutControlItem9";
            layoutControlItem9.Size = new Size(1374, 27);
            layoutControlItem9.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            layoutControlItem11.Control = GcMain;
            layoutControlItem11.Location = new Point(0, 191);
            layoutControlItem11.Name = "layoutControlItem11";
            layoutControlItem11.Size = new Size(1374, 563);
            layoutControlItem11.TextSize = new Size(0, 0);
            layoutControlItem11.TextVisible = false;
            // 
            // RptEquityChangesComparison
            // 
            AutoScaleDimensions = new SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1400, 780);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "RptEquityChangesComparison";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "قائمة التغيرات في حقوق الملكية";
            ((ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)RdoLayoutMode.Properties).EndInit();
            ((ISupportInitialize)GcMain).EndInit();
            ((ISupportInitialize)GvMain).EndInit();
            ((ISupportInitialize)TxtAsOfDate.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)TxtAsOfDate.Properties).EndInit();
            ((ISupportInitialize)CboCurrentYear.Properties).EndInit();
            ((ISupportInitialize)gridLookUpEdit1View).EndInit();
            ((ISupportInitialize)ChkHideZeroRows.Properties).EndInit();
            ((ISupportInitialize)LkpCostCenters.Properties).EndInit();
            ((ISupportInitialize)gridView2).EndInit();
            ((ISupportInitialize)Root).EndInit();
            ((ISupportInitialize)layoutControlGroup1).EndInit();
            ((ISupportInitialize)layoutControlItem10).EndInit();
            ((ISupportInitialize)layoutControlItem2).EndInit();
            ((ISupportInitialize)layoutControlItem1).EndInit();
            ((ISupportInitialize)layoutControlItem8).EndInit();
            ((ISupportInitialize)layoutControlItem4).EndInit();
            ((ISupportInitialize)layoutControlItem5).EndInit();
            ((ISupportInitialize)layoutControlItem6).EndInit();
            ((ISupportInitialize)layoutControlItem7).EndInit();
            ((ISupportInitialize)layoutControlItem12).EndInit();
            ((ISupportInitialize)layoutControlItem9).EndInit();
            ((ISupportInitialize)layoutControlItem11).EndInit();
            ResumeLayout(false);
        }
    }
}
