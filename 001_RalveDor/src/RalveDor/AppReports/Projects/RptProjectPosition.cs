/*
 * Shows a per-project position report in a grid, and prints or exports it to PDF or other grid
 * formats. The form loads a project lookup when it opens. The lookup's change handler keeps the
 * selected id and name in fields and refreshes the header label. LoadReportAsync reads the
 * selection and the end date, fetches a DataTable in the background and binds it to the grid. The
 * print and export handlers all reuse that cached table and return early while it is null or
 * empty. Printed and PDF output uses a fixed ten-column list, while grid exports take whatever the
 * grid shows.
 */
#nullable disable
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppReports.Projects
{
    /// <summary>
    /// A single form holds the criteria editors, the action buttons, the header label and the
    /// result grid; designer setup lives in InitializeComponent at the end.
    /// </summary>
    public class RptProjectPosition : XtraForm
    {
        /// <summary>
        /// This is the table bound to the grid by the last successful load. A cancelled or failed
        /// load leaves it unchanged, so print and export keep working on the previous result.
        /// </summary>
        private DataTable _dataSource;
        /// <summary>
        /// Each load cancels the previous source and replaces it. The token is checked only once,
        /// just before the data call starts.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// This is set when a load begins and cleared in that load's finally block, so it is
        /// non-null only while a load is running.
        /// </summary>
        private DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _overlay;
        private readonly ProjectReportsDataService _data = new ProjectReportsDataService();
        private readonly ProjectReportsPrintExportService _print = new ProjectReportsPrintExportService();

        private IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private GridLookUpEdit LkpProjects;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewProjects;
        private SimpleButton BtnLoad;
        private SimpleButton BtnPrint;
        private SimpleButton BtnExport;
        private SimpleButton BtnExportPdf;
        private GridControl Gc;
        private GridView Gv;
        private LabelControl LblReportInfo;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutControlItemDateFrom;
        private LayoutControlItem layoutControlItemDateTo;
        private LayoutControlItem layoutControlItemProjects;
        private LayoutControlItem layoutControlItemLoad;
        private LayoutControlItem layoutControlItemPrint;
        private LayoutControlItem layoutControlItemExport;
        private LayoutControlItem layoutControlItemExportPdf;
        private LayoutControlItem layoutControlItemGrid;
        private LayoutControlItem layoutControlItemInfo;

        /// <summary>
        /// The lookup change handler resets this to 0 and then sets it only when the edit value
        /// parses as an int. LoadReportAsync passes it to the data service as it stands.
        /// </summary>
        private int _selectedProjectId;
        /// <summary>
        /// This is the trimmed display text of the lookup, or empty when that text is blank. Both
        /// report titles are built from it.
        /// </summary>
        private string _selectedProjectName = "";

        public RptProjectPosition()
        {
            // This must run first, because ConfigureGrid reads Gc.MainView and the date guard
            // writes to the date editors, which only exist after this call.
            InitializeComponent();
            // Hiding the layout item removes BtnExportPdf from the form. PDF output can still be
            // reached through the format choice in BtnExport_Click.
            layoutControlItemExportPdf.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            ConfigureGrid();

            RalveDor.AppReports.Common.DaqiqReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
        }

        /// <summary>
        /// This is wired to Form.Load in InitializeComponent, so the lookup query runs when the
        /// form is shown and not during construction.
        /// </summary>
        private void RptProject_Position_Load(object sender, EventArgs e)
        {
            LoadProjectsLookup();
        }

        private void LoadProjectsLookup()
        {
            // The extra row comes from the data service. It is listed together with the real
            // projects.
            var dt = _data.LoadProjectsLookup(includeAllRow: true);
            LkpProjects.Properties.DataSource = dt;
            LkpProjects.Properties.DisplayMember = ReportNames.ProjectName;
            LkpProjects.Properties.ValueMember = ReportNames.ProjectId;
            LkpProjects.Properties.NullText = "منطقة كاملة";
            LkpProjects.Properties.PopupSizeable = false;
            // The columns this auto-creates are cleared just below when a view exists, so only the
            // four explicit columns show, in the order given.
            LkpProjects.Properties.PopulateViewColumns();

            var view = LkpProjects.Properties.View;
            if (view != null)
            {
                view.Columns.Clear();
                view.Columns.AddVisible(DbNames.ProjectID, "الرقم").Width = 90;
                view.Columns.AddVisible(DbNames.ProjectName, ReportNames.ProjectName).Width = 220;
                view.Columns.AddVisible(DbNames.ProjectProof, "الموقع").Width = 150;
                view.Columns.AddVisible(DbNames.IsProjectActive, "الحالة").Width = 100;

                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ColumnAutoWidth = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            }

            // Removing the handler before adding it keeps a single subscription if this method
            // runs again. A second subscription would fire the handler twice for each change.
            LkpProjects.EditValueChanged -= LkpProject_EditValueChanged;
            LkpProjects.EditValueChanged += LkpProject_EditValueChanged;

            // Setting the value after the handler is attached lets the handler fill the selection
            // fields and the header label for the initial state.
            LkpProjects.EditValue = 0;
        }

        private void LkpProject_EditValueChanged(object sender, EventArgs e)
        {
            // Resetting first means a null or non-numeric edit value leaves id 0 and an empty
            // name. For example, "abc" fails TryParse and the id stays 0.
            _selectedProjectId = 0;
            _selectedProjectName = "";

            if (LkpProjects.EditValue != null &&
                int.TryParse(LkpProjects.EditValue.ToString(), out int id))
            {
                _selectedProjectId = id;
            }

            if (!string.IsNullOrWhiteSpace(LkpProjects.Text))
            {
                _selectedProjectName = LkpProjects.Text.Trim();
            }

            // The label changes as soon as the selection changes, before any reload, so it can
            // describe a project other than the one whose data the grid shows.
            UpdateReportHeader();
        }

        private void ConfigureGrid()
        {
            // If the main view is not a GridView, all grid styling and column setup is skipped and
            // the grid keeps its designer defaults.
            if (!(Gc.MainView is GridView gv))
                return;

            gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Cairo", 9F, System.Drawing.FontStyle.Bold);
            gv.Appearance.Row.Font = new System.Drawing.Font("Cairo", 9F);
            gv.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gv.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsView.ColumnAutoWidth = false;
            gv.OptionsBehavior.ReadOnly = true;
            gv.OptionsBehavior.Editable = false;
            gv.OptionsSelection.EnableAppearanceFocusedCell = false;
            gv.ColumnPanelRowHeight = 34;
            gv.RowHeight = 28;
            gv.OptionsView.RowAutoHeight = true;

            // The designer columns are cleared and the fixed list is added. The layout helper runs
            // afterwards so that it sees the final columns.
            gv.Columns.Clear();
            AddColumns(gv);

            // This is the same remove-then-add pattern as the lookup, so the row style handler is
            // attached only once.
            gv.RowStyle -= Gv_RowStyle;
            gv.RowStyle += Gv_RowStyle;

            RalveDor.Classes.ArabicReportLayoutHelper.ApplyGridLayout(gv);
        }

        /// <summary>
        /// There are fifteen grid columns. The print list in GetPrintColumns keeps ten of them and
        /// drops location, project safe, maintenance, outlay and employee count, so a column change
        /// here does not reach printed output.
        /// </summary>
        private void AddColumns(GridView gv)
        {
            AddColumn(gv, DbNames.ProjectID, "الرقم", 90);
            AddColumn(gv, DbNames.ProjectName, ReportNames.ProjectName, 180);
            AddColumn(gv, DbNames.ProjectProof, "الموقع", 160);
            AddColumn(gv, DbNames.IsProjectActive, "الحالة", 85);
            AddColumn(gv, ReportNames.Shift, "تاريخ الوردية", 120);
            AddColumn(gv, DbNames.SD_Bank, DbNames.BankName, 120, isNumber: true);
            AddColumn(gv, DbNames.SD_Cash, "النقدية", 130, isNumber: true);
            AddColumn(gv, ReportNames.KhazenaSelfCash, "كاش خزنة البائع", 130, isNumber: true);
            AddColumn(gv, ReportNames.KhazenaSelfBank, "بنك خزنة البائع", 120, isNumber: true);
            AddColumn(gv, ReportNames.KhazenaSelfAll, "الإجمالي خزنة البائع", 120, isNumber: true);
            AddColumn(gv, ReportNames.KhazenaProjectAll, "خزنة المشروع", 120, isNumber: true);
            AddColumn(gv, ReportNames.MaintainService, "خدمات الصيانة", 130, isNumber: true);
            // With isMoney false, a numeric column uses the integer format and not the money
            // format.
            AddColumn(gv, DbNames.Shift_OutLayName, ReportNames.Expens, 95, isNumber: true, isMoney: false);
            AddColumn(gv, ReportNames.CountEmpShift, "الموظف", 100, isNumber: true, isMoney: false);
            AddColumn(gv, ReportNames.TotalSale, "الإجمالي", 115, isNumber: true);
        }

        private void AddColumn(GridView gv, string field, string caption, int width, bool isNumber = false, bool isMoney = true)
        {
            var col = gv.Columns.AddVisible(field, caption);
            col.Width = width;
            col.AppearanceHeader.TextOptions.HAlignment =
                DevExpress.Utils.HorzAlignment.Center;

            // Numeric columns get the money or integer format and are aligned Near. The date check
            // below runs afterwards and can override the format type.
            if (isNumber)
            {
                col.DisplayFormat.FormatType =
                    DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = isMoney
                    ? RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat
                    : RalveDor.AppReports.Common.ReportTimeFormats.DaqiqIntegerFormat;
                col.AppearanceCell.TextOptions.HAlignment =
                    DevExpress.Utils.HorzAlignment.Near;
            }

            // This is a case-insensitive substring match. A numeric field whose name contained
            // "Date" would switch to the yyyy-MM-dd DateTime format but keep its Near alignment.
            if (field.IndexOf("Date", StringComparison.OrdinalIgnoreCase) >= 0 || field == "وردية")
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                col.DisplayFormat.FormatString = "yyyy-MM-dd";
            }

            // The shared column layout is applied last, so it can override width or alignment set
            // above.
            RalveDor.Classes.ArabicReportLayoutHelper.ApplyGridColumnLayout(col);
        }

        private void Gv_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative row handles are not data rows, such as group rows, so they get no custom
            // style.
            if (!(sender is GridView gv) || e.RowHandle < 0)
                return;

            var row = gv.GetDataRow(e.RowHandle);
            // Tables without a row-type column get default styling on every row.
            if (row == null || !row.Table.Columns.Contains(ReportNames.RowType))
                return;

            string rowType = Convert.ToString(row[ReportNames.RowType]);

            // Subtotal rows get a light blue background and total rows a slightly darker one, both
            // in bold. HighPriority makes these colours win over the grid's other row appearances.
            if (rowType == ReportNames.SubTotalRow)
            {
                e.Appearance.Font = new System.Drawing.Font(
                    e.Appearance.Font,
                    System.Drawing.FontStyle.Bold);
                e.Appearance.BackColor =
                    System.Drawing.Color.FromArgb(235, 245, 255);
                e.Appearance.ForeColor =
                    System.Drawing.Color.FromArgb(31, 78, 121);
                e.HighPriority = true;
            }
            else if (rowType == ReportNames.TotalLabel)
            {
                e.Appearance.Font = new System.Drawing.Font(
                    e.Appearance.Font,
                    System.Drawing.FontStyle.Bold);
                e.Appearance.BackColor =
                    System.Drawing.Color.FromArgb(220, 230, 250);
                e.Appearance.ForeColor =
                    System.Drawing.Color.FromArgb(0, 0, 150);
                e.HighPriority = true;
            }
        }

        private async Task LoadReportAsync()
        {
            // Only the date parts are compared, so equal start and end dates pass.
            if (TxtDateTo.DateTime.Date < TxtDateFrom.DateTime.Date)
            {
                MessageBox.Show(
                    "تاريخ نهاية التقرير يجب أن يكون بعد تاريخ البداية",
                    ReportNames.Warning, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // Cancelling the old source only helps if its task has not yet passed its single
            // cancellation check.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // The token is copied to a local, so the lambda keeps this run's token even if _cts is
            // replaced later.
            CancellationToken ct = _cts.Token;

            // The buttons, lookup and date editors stay disabled until the finally block, so the
            // user cannot start a second load or print in the middle of one.
            SetUiEnabled(false);
            _overlay = DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                // The control values are read on the UI thread before Task.Run, because the
                // background lambda must not touch controls.
                int projectId = _selectedProjectId;
                DateTime to = TxtDateTo.DateTime.Date;

                DataTable dt = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    // The data service receives only the project id and the end date. The start
                    // date is used for the header and the printed reports.
                    return _data.LoadProjectPosition(projectId, to);
                }, ct).ConfigureAwait(true);

                _dataSource = dt;
                Gc.DataSource = _dataSource;

                // Auto-fit is capped at 150 pixels, so wide text columns stay at or below that
                // width.
                DaqiqUiPerformanceHelper.SafeBestFitColumns(Gv as GridView, null, maxWidth: 150);

                UpdateReportHeader();

                // An empty or null result is still bound, which clears the grid, and the user is
                // told.
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(
                        "لا توجد بيانات متاحة ضمن الفترة المحددة",
                        "معلومات",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The error is logged under the reporting category, and then a generic message is
                // shown. The exception is not rethrown, so BtnLoad_Click's catch does not see it.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    category: DaqiqErrorCategory.Reporting,
                    operationName: "RptProject_Position – load",
                    sourceForm: nameof(RptProjectPosition),
                    handlingAction: "btnLoad_Click");
                MessageBox.Show("حدث خطأ أثناء تحميل التقرير", "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Because this is a finally block, the overlay closes and the UI is re-enabled on
                // success, on cancellation and on error alike.
                if (_overlay != null)
                {
                    DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
                }
                _overlay = null;
                SetUiEnabled(true);
            }
        }

        private void SetUiEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            BtnExportPdf.Enabled = enabled;
            LkpProjects.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// An async void handler has no caller to observe its exceptions. This catch reports
        /// anything that escapes LoadReportAsync's own handlers.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await this.LoadReportAsync();
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "تحميل التقرير", nameof(RptProjectPosition));
            }
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // This uses the same empty-data guard as the print and PDF handlers, and it runs
            // before the permission check.
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد بيانات متاحة ضمن الفترة المحددة",
                    ReportNames.Warning,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // When this returns false, the handler stops without showing anything further.
            if (!DaqiqPrintCenterService.EnsureCanExport(this))
            {
                return;
            }

            // The dialog is limited to grid formats and its default template is Analytical. The
            // result says whether it was cancelled, and gives the chosen format and template.
            var choice = RalveDor.AppForms.WpfNative.DaqiqPrintChoiceDialog.AskExport(
                this,
                RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
                null,
                Text,
                new RalveDor.AppForms.WpfNative.DaqiqExportOptions { Formats = RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid });
            if (choice.IsCancelled)
            {
                return;
            }

            // PDF goes through the print service with the fixed print columns. Any other format
            // exports the live grid, with all of its visible columns.
            if (choice.Format == RalveDor.AppForms.WpfNative.DaqiqExportFormat.Pdf)
            {
                ExportPdfWithTemplate(choice.TemplateAs<ProjectReportsPrintExportService.ProjectReportTemplate>());
            }
            else
            {
                ClsMain.Instance.ExportToExel(this.Text, Gc, this, format: choice.Format);
            }
        }

        private void PrintWithGridPrinting_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد بيانات متاحة ضمن الفترة المحددة",
                    ReportNames.Warning,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The Cancel member of the template enum is how a dismissed template dialog is
            // signalled.
            var template = AskReportTemplate();
            if (template == ProjectReportsPrintExportService.ProjectReportTemplate.Cancel)
            {
                return;
            }

            // The report is built from the cached table and not from the grid, so it has the data
            // of the last successful load. The date range shown is taken from the editors now.
            var report = _print.CreateReport(
                _dataSource,
                Text,
                BuildReportTitle(),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                GetPrintColumns(),
                template);
            // The finally block disposes the report after Preview returns, including when Preview
            // throws.
            try
            {
                DaqiqReportLaunch.Preview(report, Text);
            }
            finally
            {
                report?.Dispose();
            }
        }

        private void BtnExportPdf_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد بيانات متاحة ضمن الفترة المحددة",
                    ReportNames.Warning,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var template = AskReportTemplate();
            if (template == ProjectReportsPrintExportService.ProjectReportTemplate.Cancel)
            {
                return;
            }

            ExportPdfWithTemplate(template);
        }

        private void ExportPdfWithTemplate(ProjectReportsPrintExportService.ProjectReportTemplate template)
        {
            // The file name is the form text with '[' replaced by '_', plus a yyyyMMdd_HHmm
            // timestamp in invariant culture and ".pdf".
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "PDF files (*.pdf)|*.pdf";
                sfd.Title = "حفظ تقرير موضع المشروع";
                sfd.FileName = Text.Replace("[", "_") + "_" +
                               DateTime.Now.ToString("yyyyMMdd_HHmm",
                                   CultureInfo.InvariantCulture) + ".pdf";

                // If the dialog is cancelled, no report is created and no file is written.
                if (sfd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                using (var report = _print.CreateReport(
                    _dataSource,
                    Text,
                    BuildReportTitle(),
                    TxtDateFrom.DateTime.Date,
                    TxtDateTo.DateTime.Date,
                    GetPrintColumns(),
                    template))
                {
                    // The output guards are applied to the report before ExportToPdf writes the
                    // file.
                    RalveDor.Models.MelroliaPrintCenterService.ApplyOutputGuards(report, Text);
                    report.ExportToPdf(sfd.FileName);
                }

                // There is no catch in this method, so an exception from CreateReport or
                // ExportToPdf leaves it before this message is shown.
                MessageBox.Show(
                    "تم تصدير التقرير بصيغة PDF بنجاح",
                    "نجاح",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The template dialog opens with Analytical preselected, and the chosen value is returned
        /// unchanged.
        /// </summary>
        private ProjectReportsPrintExportService.ProjectReportTemplate AskReportTemplate()
        {
            return RalveDor.AppForms.WpfNative.DaqiqPrintChoiceDialog.AskTemplate<
                ProjectReportsPrintExportService.ProjectReportTemplate>(
                this,
                ProjectReportsPrintExportService.ProjectReportTemplate.Analytical);
        }

        private string BuildReportTitle()
        {
            // With no selected name, the title is only the fixed prefix followed by the dash and a
            // trailing space.
            return "موضع المشروع — " + (string.IsNullOrWhiteSpace(_selectedProjectName) ? "" : _selectedProjectName);
        }

        private void UpdateReportHeader()
        {
            // The dates come from the editors at call time and are formatted in invariant culture.
            // The method runs on lookup changes and after loads, but not when the dates are
            // edited.
            LblReportInfo.Text =
                $"{BuildReportTitle()} - من تاريخ: {TxtDateFrom.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} إلى: {TxtDateTo.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// The weights sum to exactly 1.00 (0.07+0.16+0.07+0.10+0.10+0.11+0.10+0.10+0.10+0.09).
        /// Keep that total when adding or removing a column.
        /// </summary>
        private List<ProjectReportsPrintExportService.PrintColumn> GetPrintColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                new ProjectReportsPrintExportService.PrintColumn { FieldName = DbNames.ProjectID, Caption = "الرقم", Weight = 0.07f },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = DbNames.ProjectName, Caption = ReportNames.ProjectName, Weight = 0.16f },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = DbNames.IsProjectActive, Caption = "الحالة", Weight = 0.07f },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = ReportNames.Shift, Caption = "تاريخ الوردية", Weight = 0.10f },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = DbNames.SD_Bank, Caption = DbNames.BankName, Weight = 0.10f, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = DbNames.SD_Cash, Caption = "النقدية", Weight = 0.11f, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = ReportNames.KhazenaSelfCash, Caption = "كاش خزنة البائع", Weight = 0.10f, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = ReportNames.KhazenaSelfBank, Caption = "بنك خزنة البائع", Weight = 0.10f, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = ReportNames.KhazenaSelfAll, Caption = "الإجمالي خزنة البائع", Weight = 0.10f, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = ReportNames.TotalSale, Caption = "الإجمالي", Weight = 0.09f, Numeric = true }
            };
        }

        /// <summary>
        /// Only the designer container is disposed here.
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
        /// Designer layout code. It places the criteria group above the header label and the grid,
        /// wires each button's Click and the form's Load event, makes BtnLoad the AcceptButton so
        /// Enter starts a load, and sets right-to-left layout with mirroring.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExportPdf = new DevExpress.XtraEditors.SimpleButton();
            this.LblReportInfo = new DevExpress.XtraEditors.LabelControl();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            this.TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.LkpProjects = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridViewProjects = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItemDateTo = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemDateFrom = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemProjects = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemExport = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemPrint = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemLoad = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemExportPdf = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemInfo = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemGrid = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpProjects.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewProjects)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDateTo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDateFrom)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemProjects)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemExport)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemPrint)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLoad)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemExportPdf)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemInfo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExportPdf);
            this.layoutControl1.Controls.Add(this.LblReportInfo);
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtDateFrom);
            this.layoutControl1.Controls.Add(this.TxtDateTo);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.LkpProjects);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1240, 760);
            this.layoutControl1.TabIndex = 0;
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new System.Drawing.Point(22, 87);
            this.BtnExportPdf.Name = "BtnExportPdf";
            this.BtnExportPdf.Size = new System.Drawing.Size(289, 30);
            this.BtnExportPdf.StyleController = this.layoutControl1;
            this.BtnExportPdf.TabIndex = 9;
            this.BtnExportPdf.Text = "تصدير PDF";
            this.BtnExportPdf.Click += new System.EventHandler(this.BtnExportPdf_Click);
            // 
            // LblReportInfo
            // 
            this.LblReportInfo.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
            this.LblReportInfo.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 0, 150);
            this.LblReportInfo.Appearance.Options.UseFont = true;
            this.LblReportInfo.Appearance.Options.UseForeColor = true;
            this.LblReportInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.LblReportInfo.Location = new System.Drawing.Point(8, 141);
            this.LblReportInfo.Name = "LblReportInfo";
            this.LblReportInfo.Size = new System.Drawing.Size(1224, 30);
            this.LblReportInfo.StyleController = this.layoutControl1;
            this.LblReportInfo.TabIndex = 8;
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(317, 87);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new System.Drawing.Size(293, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 6;
            this.BtnExport.Text = "تصدير";
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(616, 87);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new System.Drawing.Size(297, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 5;
            this.BtnPrint.Text = "طباعة";
            this.BtnPrint.Click += new System.EventHandler(this.PrintWithGridPrinting_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 178);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(1204, 572);
            this.Gc.TabIndex = 8;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Cairo", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Cairo", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(317, 43);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Size = new System.Drawing.Size(223, 30);
            this.TxtDateFrom.StyleController = this.layoutControl1;
            this.TxtDateFrom.TabIndex = 1;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(18, 43);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Size = new System.Drawing.Size(217, 30);
            this.TxtDateTo.StyleController = this.layoutControl1;
            this.TxtDateTo.TabIndex = 2;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(919, 87);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new System.Drawing.Size(299, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 3;
            this.BtnLoad.Text = "تحميل";
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // LkpProjects
            // 
            this.LkpProjects.Location = new System.Drawing.Point(616, 43);
            this.LkpProjects.Name = "LkpProjects";
            this.LkpProjects.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.LkpProjects.Properties.Appearance.Options.UseFont = true;
            this.LkpProjects.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpProjects.Properties.NullText = "منطقة كاملة";
            this.LkpProjects.Properties.PopupView = this.gridViewProjects;
            this.LkpProjects.Size = new System.Drawing.Size(506, 30);
            this.LkpProjects.StyleController = this.layoutControl1;
            this.LkpProjects.TabIndex = 0;
            // 
            // gridViewProjects
            // 
            this.gridViewProjects.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridViewProjects.Name = "gridViewProjects";
            this.gridViewProjects.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridViewProjects.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItemInfo,
            this.layoutControlItemGrid});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1240, 760);
            this.Root.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font("Cairo", 9F, System.Drawing.FontStyle.Bold);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItemDateTo,
            this.layoutControlItemDateFrom,
            this.layoutControlItemProjects,
            this.layoutControlItemExport,
            this.layoutControlItemPrint,
            this.layoutControlItemLoad,
            this.layoutControlItemExportPdf});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new System.Drawing.Size(1234, 133);
            this.layoutControlGroup1.Text = "معايير التقرير";
            // 
            // layoutControlItemDateTo
            // 
            this.layoutControlItemDateTo.AppearanceItemCaption.Font = new System.Drawing.Font("Cairo", 9F);
            this.layoutControlItemDateTo.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemDateTo.Control = this.TxtDateTo;
            this.layoutControlItemDateTo.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItemDateTo.Name = "layoutControlItemDateTo";
            this.layoutControlItemDateTo.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItemDateTo.Size = new System.Drawing.Size(295, 44);
            this.layoutControlItemDateTo.Text = "إلى تاريخ";
            this.layoutControlItemDateTo.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItemDateTo.TextToControlDistance = 5;
            // 
            // layoutControlItemDateFrom
            // 
            this.layoutControlItemDateFrom.AppearanceItemCaption.Font = new System.Drawing.Font("Cairo", 9F);
            this.layoutControlItemDateFrom.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemDateFrom.Control = this.TxtDateFrom;
            this.layoutControlItemDateFrom.Location = new System.Drawing.Point(295, 0);
            this.layoutControlItemDateFrom.Name = "layoutControlItemDateFrom";
            this.layoutControlItemDateFrom.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItemDateFrom.Size = new System.Drawing.Size(301, 44);
            this.layoutControlItemDateFrom.Text = "من تاريخ";
            this.layoutControlItemDateFrom.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItemDateFrom.TextToControlDistance = 5;
            // 
            // layoutControlItemProjects
            // 
            this.layoutControlItemProjects.AppearanceItemCaption.Font = new System.Drawing.Font("Cairo", 9F);
            this.layoutControlItemProjects.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemProjects.Control = this.LkpProjects;
            this.layoutControlItemProjects.Location = new System.Drawing.Point(596, 0);
            this.layoutControlItemProjects.Name = "layoutControlItemProjects";
            this.layoutControlItemProjects.Size = new System.Drawing.Size(606, 44);
            this.layoutControlItemProjects.Text = ReportNames.ProjectName;
            // 
            // layoutControlItemExport
            // 
            this.layoutControlItemExport.Control = this.BtnExport;
            this.layoutControlItemExport.Location = new System.Drawing.Point(295, 44);
            this.layoutControlItemExport.Name = "layoutControlItemExport";
            this.layoutControlItemExport.Size = new System.Drawing.Size(299, 36);
            this.layoutControlItemExport.TextVisible = false;
            // 
            // layoutControlItemPrint
            // 
            this.layoutControlItemPrint.Control = this.BtnPrint;
            this.layoutControlItemPrint.Location = new System.Drawing.Point(594, 44);
            this.layoutControlItemPrint.Name = "layoutControlItemPrint";
            this.layoutControlItemPrint.Size = new System.Drawing.Size(303, 36);
            this.layoutControlItemPrint.TextVisible = false;
            // 
            // layoutControlItemLoad
            // 
            this.layoutControlItemLoad.Control = this.BtnLoad;
            this.layoutControlItemLoad.Location = new System.Drawing.Point(897, 44);
            this.layoutControlItemLoad.Name = "layoutControlItemLoad";
            this.layoutControlItemLoad.Size = new System.Drawing.Size(305, 36);
            this.layoutControlItemLoad.TextVisible = false;
            // 
            // layoutControlItemExportPdf
            // 
            this.layoutControlItemExportPdf.Control = this.BtnExportPdf;
            this.layoutControlItemExportPdf.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItemExportPdf.Name = "layoutControlItemExportPdf";
            this.layoutControlItemExportPdf.Size = new System.Drawing.Size(295, 36);
            this.layoutControlItemExportPdf.TextVisible = false;
            // 
            // layoutControlItemInfo
            // 
            this.layoutControlItemInfo.Control = this.LblReportInfo;
            this.layoutControlItemInfo.Location = new System.Drawing.Point(0, 133);
            this.layoutControlItemInfo.MaxSize = new System.Drawing.Size(0, 35);
            this.layoutControlItemInfo.MinSize = new System.Drawing.Size(38, 35);
            this.layoutControlItemInfo.Name = "layoutControlItemInfo";
            this.layoutControlItemInfo.Padding = new DevExpress.XtraLayout.Utils.Padding(5, 5, 5, 0);
            this.layoutControlItemInfo.Size = new System.Drawing.Size(1234, 35);
            this.layoutControlItemInfo.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemInfo.TextVisible = false;
            // 
            // layoutControlItemGrid
            // 
            this.layoutControlItemGrid.Control = this.Gc;
            this.layoutControlItemGrid.Location = new System.Drawing.Point(0, 168);
            this.layoutControlItemGrid.Name = "layoutControlItemGrid";
            this.layoutControlItemGrid.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 7, 7);
            this.layoutControlItemGrid.Size = new System.Drawing.Size(1234, 586);
            this.layoutControlItemGrid.TextVisible = false;
            // 
            // RptProjectPosition
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1240, 760);
            this.Controls.Add(this.layoutControl1);
            this.Name = "RptProjectPosition";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "تقرير موضع المشروع";
            this.Load += new System.EventHandler(this.RptProject_Position_Load);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpProjects.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewProjects)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDateTo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDateFrom)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemProjects)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemExport)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemPrint)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLoad)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemExportPdf)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemInfo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemGrid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
