/*
 * Builds a project report from the user's options and then previews, prints or exports it to PDF
 * or Excel. The options are a project or all projects, a report kind, a template, a date range and
 * a hide-zero-rows flag. The constructor creates the controls and wires the buttons, and the Load
 * handler fills the lookups and sets the defaults. Each action button goes through RunAction,
 * which asks CreateSelectedReport for a report, applies the shared print pipeline and then
 * performs the chosen output. CreateSelectedReport checks the dates, loads a DataTable for the
 * chosen kind, can drop all-zero rows and passes the result to the print service. The item order
 * in the report-type combo must match the indices that GetReportKind and SetDefaultReportType use.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// A dialog form whose whole state lives in its editors, plus the cached projects table used to
    /// find the display name of the selected project.
    /// </summary>
    public class FrmProjectReportOptions : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The numeric values do not index the combo: Statement is item 0, Position is item 1 and
        /// WipBalances is item 2, as mapped in SetDefaultReportType and GetReportKind.
        /// </summary>
        public enum ProjectReportKind
        {
            Statement = 1,
            Position = 2,
            WipBalances = 3
        }

        /// <summary>
        /// Each value is bound to one button in the constructor and selects a branch in RunAction.
        /// </summary>
        private enum ReportAction
        {
            Preview,
            PrintDialog,
            Pdf,
            Excel
        }

        private System.ComponentModel.IContainer components;
        private PanelControl pnlHeader;
        private LabelControl lblTitle;
        private LabelControl lblSub;
        private PanelControl pnlBody;
        private LayoutControl layoutControl1;
        private GridLookUpEdit LkpProject;
        private GridView viewProject;
        private ComboBoxEdit CmbReportType;
        private ComboBoxEdit CmbTemplate;
        private DateEdit DtFrom;
        private DateEdit DtTo;
        private CheckEdit ChkHideZeroRows;
        private SimpleButton BtnPreview;
        private SimpleButton BtnPrint;
        private SimpleButton BtnPdf;
        private SimpleButton BtnExcel;
        private SimpleButton BtnClose;
        private LayoutControlGroup Root;
        private LayoutControlGroup layoutControlGroupOptions;
        private LayoutControlItem layoutControlItemProject;
        private LayoutControlItem layoutControlItemReportType;
        private LayoutControlItem layoutControlItemTemplate;
        private LayoutControlItem layoutControlItemFrom;
        private LayoutControlItem layoutControlItemTo;
        private LayoutControlItem layoutControlItemHideZero;
        private LayoutControlItem layoutControlItemPreview;
        private LayoutControlItem layoutControlItemPrint;
        private LayoutControlItem layoutControlItemPdf;
        private LayoutControlItem layoutControlItemExcel;
        private LayoutControlItem layoutControlItemClose;
        private EmptySpaceItem emptySpaceItem1;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // If the permission check fails, the close is queued with BeginInvoke so that it runs
            // after the Shown processing returns, not during it.
            if (!PermissionUI.EnsureCanView("AppForms.Projects.FrmProjectReportOptions", this))
            {
                BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Read only once, by SetDefaultReportType during Load, to preselect the report type the
        /// caller asked for.
        /// </summary>
        private readonly ProjectReportKind _initialKind;
        private readonly ProjectReportsDataService _dataService = new ProjectReportsDataService();
        private readonly ProjectReportsPrintExportService _printService = new ProjectReportsPrintExportService();
        private readonly ClsMain _ui = ClsMain.Instance;
        /// <summary>
        /// Kept after loading so that GetSelectedProjectName can turn the selected Project_ID back
        /// into a name for the report's period line.
        /// </summary>
        private DataTable _projectsTable;

        public FrmProjectReportOptions() : this(ProjectReportKind.Statement)
        {
        }

        public FrmProjectReportOptions(ProjectReportKind reportKind)
        {
            // InitializeComponent must run first, because ConfigureControls and the event wiring
            // below use the controls it creates.
            InitializeComponent();
            _initialKind = reportKind;
            ConfigureControls();
            Load += OnLoadAsync;
            BtnPreview.Click += (sender, args) => RunAction(ReportAction.Preview);
            BtnPrint.Click += (sender, args) => RunAction(ReportAction.PrintDialog);
            BtnPdf.Click += (sender, args) => RunAction(ReportAction.Pdf);
            BtnExcel.Click += (sender, args) => RunAction(ReportAction.Excel);
            BtnClose.Click += (sender, args) => Close();
            // This also fires when SetDefaultReportType changes the index during Load, so the date
            // fields follow the initial kind as well as later user changes.
            CmbReportType.SelectedIndexChanged += (sender, args) => ApplyOptionState();
        }

        /// <summary>
        /// The steps run synchronously in order: the combos must hold their items before
        /// SetDefaultReportType selects one, and the date range must be set before ApplyOptionState
        /// shows or hides the From field. Any exception is logged and reported, and the form stays
        /// open with whatever loaded before the failure.
        /// </summary>
        private void OnLoadAsync(object h, EventArgs i)
        {
            try
            {
                LoadProjectsLookup();
                LoadReportTypes();
                LoadTemplates();
                DaqiqReportDateGuard.ApplyDefaultRange(DtFrom, DtTo);
                SetDefaultReportType();
                ApplyOptionState();
            }
            catch (Exception Ex)
            {
                DaqiqErrorHandling.TryLogException(Ex, DaqiqErrorCategory.Reporting, "RalveDor.AppForms.Projects.FrmProjectReportOptions.OnLoad", Name, null, "فشل تحميل خيارات تقارير المشاريع", null, null, null,
                    DaqiqErrorSeverity.Error);
                MessageBox.Show("تعذر تحميل خيارات تقارير المشاريع.", "ً", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ConfigureControls()
        {
            Appearance.BackColor = Color.White;
            Appearance.Options.UseBackColor = true;
            BackColor = Color.White;
            Font = new Font("Cairo", 9F, FontStyle.Regular);
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            lblTitle.Text = "تقارير كشوفات المشاريع";
            lblSub.Text = "اختر نوع التقرير ثم استخدم أزرار الطباعة أو PDF أو Excel.";

            // All five input editors get the same bold 10pt font, which overrides the appearance
            // set in the designer code.
            foreach (BaseEdit control in new BaseEdit[]
            {
                LkpProject,
                CmbReportType,
                CmbTemplate,
                DtFrom,
                DtTo
            })
            {
                control.Properties.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
                control.Properties.Appearance.Options.UseFont = true;
            }
        }

        private void LoadProjectsLookup()
        {
            var dataTable = _dataService.LoadProjectsLookup(true);
            _projectsTable = dataTable;
            LkpProject.Properties.DataSource = dataTable;
            LkpProject.Properties.ValueMember = "Project_ID";
            LkpProject.Properties.DisplayMember = "Project_Name";
            // This replaces the NullText assigned in InitializeComponent.
            LkpProject.Properties.NullText = "جميع المشاريع";
            LkpProject.Properties.ImmediatePopup = true;
            LkpProject.Properties.TextEditStyle = TextEditStyles.Standard;
            ConfigureGridLookUpColumns(
                LkpProject.Properties.View,
                "ProjectCode",
                "كود المشروع",
                "Project_Name",
                "اسم المشروع",
                "ProjectStatus",
                "الحالة");
            // 0 means "all projects" in this form: ConvertToInt returns 0 for it, and
            // GetSelectedProjectName falls back to the all-projects caption unless the table has a
            // row with Project_ID 0.
            LkpProject.EditValue = 0;
        }

        private void LoadReportTypes()
        {
            // The items must stay in this order, because GetReportKind maps index 1 to Position,
            // index 2 to WipBalances and every other index to Statement.
            CmbReportType.Properties.Items.Clear();
            CmbReportType.Properties.Items.Add("كشف حساب مشروع");
            CmbReportType.Properties.Items.Add("تقرير مركز المشروع");
            CmbReportType.Properties.Items.Add("أرصدة WIP");
        }

        private void LoadTemplates()
        {
            CmbTemplate.Properties.Items.Clear();
            CmbTemplate.Properties.Items.Add("رسمي مصور");
            CmbTemplate.Properties.Items.Add("قالب تحليلي مختصر");
            // Index 0 maps to the Official template and index 1 to Analytical, as read in
            // GetTemplate.
            CmbTemplate.SelectedIndex = 0;
        }

        private void SetDefaultReportType()
        {
            switch (_initialKind)
            {
                case ProjectReportKind.Position:
                    CmbReportType.SelectedIndex = 1;
                    break;
                case ProjectReportKind.WipBalances:
                    CmbReportType.SelectedIndex = 2;
                    break;
                default:
                    CmbReportType.SelectedIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Only the statement report uses a start date. For the other kinds the From field is
        /// hidden with LayoutVisibility.Never and the To field is relabelled as the position date,
        /// because their loaders take only the end date.
        /// </summary>
        private void ApplyOptionState()
        {
            bool statementMode = GetReportKind() == ProjectReportKind.Statement;
            layoutControlItemFrom.Visibility = statementMode
                ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always
                : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            layoutControlItemTo.Text = statementMode ? "إلى تاريخ" : "تاريخ المركز";
        }

        private void ConfigureGridLookUpColumns(GridView view, string codeField, string codeCaption, string nameField, string nameCaption, string statusField = null, string statusCaption = null)
        {
            if (view == null) return;
            // The columns are cleared before the explicit ones are added, so the grid does not
            // show every field of the projects table.
            view.Columns.Clear();
            view.Columns.AddVisible(codeField, codeCaption).Width = 120;
            view.Columns.AddVisible(nameField, nameCaption).Width = 260;
            // The status column is optional. When statusField is null or blank, only the code and
            // name columns appear.
            if (!string.IsNullOrWhiteSpace(statusField))
            {
                view.Columns.AddVisible(statusField, statusCaption).Width = 100;
            }
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            // With auto width off, the fixed widths above are kept and the popup scrolls
            // horizontally instead of squeezing the columns.
            view.OptionsView.ColumnAutoWidth = false;
        }

        private void RunAction(ReportAction action)
        {
            try
            {
                var report = CreateSelectedReport();
                // A null report means CreateSelectedReport has already shown a validation or
                // no-data message, so nothing more is done.
                if (report == null) return;

                // The pipeline is applied once, before the branch, so preview, print and both
                // exports all receive the same prepared report.
                DaqiqPrintCenterService.ApplyReportPipeline(report, "RalveDor.AppForms.Projects.FrmProjectReportOptions");

                switch (action)
                {
                    case ReportAction.Preview:
                        DaqiqReportLaunch.Preview(report, "RalveDor.AppForms.Projects.FrmProjectReportOptions");
                        break;
                    case ReportAction.PrintDialog:
                        // The print tool is disposed when the print dialog closes, whether or not
                        // anything was printed.
                        using (var tool = new ReportPrintTool(report))
                            tool.PrintDialog();
                        break;
                    case ReportAction.Pdf:
                        ExportPdf(report);
                        break;
                    case ReportAction.Excel:
                        ExportExcel(report);
                        break;
                }
            }
            catch (Exception Ex)
            {
                DaqiqErrorHandling.TryLogException(Ex, DaqiqErrorCategory.Reporting, "RalveDor.AppForms.Projects.FrmProjectReportOptions.RunAction", Name, null, "فشل تشغيل تقرير المشروع", null, null, null,
                    DaqiqErrorSeverity.Error);
                MessageBox.Show("تعذر تشغيل عملية التقرير المحددة.", "ً", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private XtraReport CreateSelectedReport()
        {
            // An empty or unparseable project selection becomes 0, the same value used for all
            // projects.
            var projectId = ConvertToInt(LkpProject.EditValue);
            var fiscalRange = DaqiqReportDateGuard.GetDefaultRange();
            // If an editor is empty or holds text that cannot be parsed, the dates fall back to
            // the default range from DaqiqReportDateGuard.
            var fromDate = ConvertToDate(DtFrom.EditValue, fiscalRange.DefaultFrom);
            var toDate = ConvertToDate(DtTo.EditValue, fiscalRange.DefaultTo);

            // Only the date parts are compared, so a one-day range (from equal to to) is accepted.
            if (toDate.Date < fromDate.Date)
            {
                _ui.ShowValidationAlert("تاريخ النهاية يجب أن يساوي أو يكون بعد تاريخ البداية.");
                return null;
            }

            var kind = GetReportKind();
            var template = GetTemplate();
            var projectName = GetSelectedProjectName();
            DataTable data;
            string reportTitle;
            string period;
            List<ProjectReportsPrintExportService.PrintColumn> columns;

            switch (kind)
            {
                case ProjectReportKind.Position:
                    // The Position and WIP loaders use only toDate, but fromDate is still passed
                    // to CreateReport below.
                    data = _dataService.LoadProjectPosition(projectId, toDate.Date);
                    reportTitle = "تقرير مركز المشروع";
                    period = projectName + " | حتى " + toDate.ToString("yyyy/MM/dd");
                    columns = GetPositionColumns();
                    break;
                case ProjectReportKind.WipBalances:
                    data = _dataService.LoadProjectWipBalances(projectId, toDate.Date);
                    reportTitle = "أرصدة WIP للمشاريع";
                    period = projectName + " | حتى " + toDate.ToString("yyyy/MM/dd");
                    columns = GetWipBalancesColumns();
                    break;
                default:
                    data = _dataService.LoadProjectStatement(projectId, fromDate.Date, toDate.Date);
                    reportTitle = "كشف حساب مشروع";
                    period = projectName + " | من " + fromDate.ToString("yyyy/MM/dd") + " إلى " + toDate.ToString("yyyy/MM/dd");
                    columns = GetStatementColumns();
                    break;
            }

            // Filtering happens before the empty check, so a result made only of zero rows also
            // produces the no-data alert.
            if (ChkHideZeroRows.Checked)
            {
                data = KeepOnlyMeaningfulRows(data);
            }

            // The data services are expected to return a non-null table. KeepOnlyMeaningfulRows
            // turns null into an empty table, but only when the filter is on.
            if (data.Rows.Count == 0)
            {
                _ui.ShowAlert("لا توجد بيانات مطابقة لخيارات التقرير.");
                return null;
            }

            return _printService.CreateReport(data, reportTitle, period, fromDate, toDate, columns, template);
        }

        private ProjectReportKind GetReportKind()
        {
            // Any index other than 1 or 2, including -1 when nothing is selected, gives a
            // statement report.
            switch (CmbReportType.SelectedIndex)
            {
                case 1:
                    return ProjectReportKind.Position;
                case 2:
                    return ProjectReportKind.WipBalances;
                default:
                    return ProjectReportKind.Statement;
            }
        }

        private ProjectReportsPrintExportService.ProjectReportTemplate GetTemplate()
        {
            return CmbTemplate.SelectedIndex == 1
                ? ProjectReportsPrintExportService.ProjectReportTemplate.Analytical
                : ProjectReportsPrintExportService.ProjectReportTemplate.Official;
        }

        private string GetSelectedProjectName()
        {
            // If the table is missing or lacks either key column, the all-projects caption is used
            // instead of a lookup.
            if (_projectsTable == null || !_projectsTable.Columns.Contains("Project_ID") || !_projectsTable.Columns.Contains("Project_Name"))
                return "جميع المشاريع";

            var id = ConvertToInt(LkpProject == null ? null : LkpProject.EditValue);
            // The id is formatted with the invariant culture so the filter expression is always a
            // plain integer literal, for example id 12 gives "Project_ID = 12".
            var rows = _projectsTable.Select("Project_ID = " + id.ToString(CultureInfo.InvariantCulture));
            return rows.Length == 0 ? "جميع المشاريع" : Convert.ToString(rows[0]["Project_Name"]);
        }

        private static DataTable KeepOnlyMeaningfulRows(DataTable table)
        {
            // A null input gives an empty, column-less table, which the caller then reports as
            // having no data.
            if (table == null) return new DataTable();
            // Clone copies only the schema, so ImportRow can add the surviving rows with their
            // values and row state.
            var result = table.Clone();
            foreach (DataRow row in table.Rows)
            {
                if (IsZeroRow(table, row)) continue;
                result.ImportRow(row);
            }
            return result;
        }

        /// <summary>
        /// A row counts as zero only if at least one listed amount column is present and not
        /// DBNull, and every such value is within 0.00001 of zero. A row with none of these
        /// columns, or with all of them null, returns false and is kept. For example, Debit 0,
        /// Credit 0 and Balance 0.000001 is a zero row, but Balance 0.5 keeps the row.
        /// </summary>
        private static bool IsZeroRow(DataTable table, DataRow row)
        {
            var fields = new[]
            {
                "OpenDebit", "OpenCredit", "PeriodDebit", "PeriodCredit", "Debit", "Credit", "Balance",
                "BudgetAmount", "ActualCost", "Committed", "Revenue", "Available"
            };
            bool hasValue = false;
            foreach (var field in fields)
            {
                if (!table.Columns.Contains(field) || row[field] == DBNull.Value) continue;
                hasValue = true;
                // A value that cannot be converted to decimal throws here, and the exception
                // reaches RunAction's handler.
                if (Math.Abs(Convert.ToDecimal(row[field])) > 0.00001M) return false;
            }
            return hasValue;
        }

        /// <summary>
        /// Each FieldName must match a column in the DataTable returned by the matching loader.
        /// Weight and Numeric are passed unchanged to the print service.
        /// </summary>
        private static List<ProjectReportsPrintExportService.PrintColumn> GetStatementColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                C("VoucherDate", "التاريخ", 0.10F),
                C("VoucherNumber", "الرقم", 0.10F),
                C("VoucherKindText", "نوع القيد", 0.11F),
                C("VoucherDescription", "البيان", 0.18F),
                C("YearCenterCodeName", "مركز الكلفة", 0.24F),
                C("Debit", "مدين", 0.09F, true),
                C("Credit", "دائن", 0.09F, true),
                C("Balance", "الرصيد", 0.09F, true)
            };
        }

        private static List<ProjectReportsPrintExportService.PrintColumn> GetPositionColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                C("ProjectCode", "كود المشروع", 0.09F),
                C("ProjectName", "اسم المشروع", 0.15F),
                C("ProjectStatus", "الحالة", 0.10F),
                C("BudgetAmount", "الموازنة", 0.10F, true),
                C("Balance", "أرصدة WIP", 0.12F, true),
                C("ActualCost", "تكلفة فعلية", 0.12F, true),
                C("Committed", "ملتزم", 0.10F, true),
                C("Revenue", "إيراد", 0.10F, true),
                C("Available", "متاح للموازنة", 0.10F, true),
                C("StartDate", "بداية", 0.10F, true)
            };
        }

        private static List<ProjectReportsPrintExportService.PrintColumn> GetWipBalancesColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                C("ProjectCode", "كود المشروع", 0.10F),
                C("ProjectName", "اسم المشروع", 0.18F),
                C("AccountCode", "كود التحويل", 0.12F),
                C("ProjectStatus", "الحالة", 0.08F),
                C("OpenCredit", "أول دائن", 0.12F),
                C("PeriodCredit", "حركة دائن", 0.18F),
                C("Debit", "المدين", 0.10F, true),
                C("Credit", "الدائن", 0.10F, true),
                C("Balance", "الصافي", 0.12F, true)
            };
        }

        /// <summary>
        /// Shorthand used by the three column lists to build one print column. Numeric defaults to
        /// false for text columns.
        /// </summary>
        private static ProjectReportsPrintExportService.PrintColumn C(string name, string caption, float weight, bool numeric = false)
        {
            return new ProjectReportsPrintExportService.PrintColumn
            {
                FieldName = name,
                Caption = caption,
                Weight = weight,
                Numeric = numeric
            };
        }

        private void ExportPdf(XtraReport report)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                dialog.FileName = SafeFileName() + ".pdf";
                // If the user cancels the dialog, nothing is written and no alert is shown.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                // The PDF is written to the path chosen in the dialog, and the confirmation alert
                // appears only after the export returns.
                report.ExportToPdf(dialog.FileName);
                _ui.ShowAlert("تم تصدير التقرير إلى PDF.");
            }
        }

        private void ExportExcel(XtraReport report)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Excel files (*.xlsx)|*.xlsx";
                dialog.FileName = SafeFileName() + ".xlsx";
                // The Excel export follows the same pattern as ExportPdf: a cancelled dialog exits
                // without writing, otherwise an xlsx file is written and a confirmation is shown.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                report.ExportToXlsx(dialog.FileName);
                _ui.ShowAlert("تم تصدير التقرير إلى Excel.");
            }
        }

        private string SafeFileName()
        {
            // Each character that the platform rejects in file names is replaced with an
            // underscore, so "a/b:c" becomes "a_b_c".
            var value = DaqiqReportDisplayNames.Build("تقارير المشاريع", null, DateTime.Now);
            foreach (var invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');
            return value;
        }

        /// <summary>
        /// Boxed ints are returned as they are. Other values are parsed as invariant-culture
        /// decimals and truncated toward zero, so "12.7" gives 12 and "-3.9" gives -3. Null,
        /// DBNull, text that cannot be parsed and values outside the int range all give 0.
        /// </summary>
        private static int ConvertToInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            if (value is int) return (int)value;
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal number)
                && number >= int.MinValue && number <= int.MaxValue)
                return (int)decimal.Truncate(number);
            return 0;
        }

        /// <summary>
        /// The result is always date-only. Strings are parsed with the current culture, and null,
        /// DBNull or text that cannot be parsed gives the fallback date.
        /// </summary>
        private static DateTime ConvertToDate(object value, DateTime fallback)
        {
            if (value == null || value == DBNull.Value) return fallback.Date;
            if (value is DateTime) return ((DateTime)value).Date;
            if (DateTime.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime parsed))
                return parsed.Date;
            return fallback.Date;
        }

        /// <summary>
        /// This disposes the designer component container, if one exists, before the base form's
        /// own disposal.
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
        /// Designer-style construction: every control is created and put into BeginInit and
        /// SuspendLayout, then its properties are set, and the matching EndInit and ResumeLayout
        /// calls run at the end. The layout items place the editors in two right-to-left columns
        /// above a row of five buttons. Preview is the accept button and Close is the cancel
        /// button.
        /// </summary>
        private void InitializeComponent()
        {
            pnlHeader = new PanelControl();
            lblSub = new LabelControl();
            lblTitle = new LabelControl();
            pnlBody = new PanelControl();
            layoutControl1 = new LayoutControl();
            LkpProject = new GridLookUpEdit();
            viewProject = new GridView();
            CmbReportType = new ComboBoxEdit();
            CmbTemplate = new ComboBoxEdit();
            DtFrom = new DateEdit();
            DtTo = new DateEdit();
            ChkHideZeroRows = new CheckEdit();
            BtnPreview = new SimpleButton();
            BtnPrint = new SimpleButton();
            BtnPdf = new SimpleButton();
            BtnExcel = new SimpleButton();
            BtnClose = new SimpleButton();
            Root = new LayoutControlGroup();
            layoutControlGroupOptions = new LayoutControlGroup();
            layoutControlItemProject = new LayoutControlItem();
            layoutControlItemReportType = new LayoutControlItem();
            layoutControlItemTemplate = new LayoutControlItem();
            layoutControlItemFrom = new LayoutControlItem();
            layoutControlItemTo = new LayoutControlItem();
            layoutControlItemHideZero = new LayoutControlItem();
            layoutControlItemPreview = new LayoutControlItem();
            layoutControlItemPrint = new LayoutControlItem();
            layoutControlItemPdf = new LayoutControlItem();
            layoutControlItemExcel = new LayoutControlItem();
            layoutControlItemClose = new LayoutControlItem();
            emptySpaceItem1 = new EmptySpaceItem();
            ((System.ComponentModel.ISupportInitialize)pnlHeader).BeginInit();
            pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlBody).BeginInit();
            pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)LkpProject.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewProject).BeginInit();
            ((System.ComponentModel.ISupportInitialize)CmbReportType.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)CmbTemplate.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)DtFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)DtFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)DtTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)DtTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkHideZeroRows.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroupOptions).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemProject).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemReportType).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTemplate).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemFrom).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemHideZero).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPreview).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPrint).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPdf).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemExcel).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemClose).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).BeginInit();
            SuspendLayout();
            // 
            // pnlHeader
            // 
            pnlHeader.Appearance.BackColor = Color.FromArgb(248, 250, 252);
            pnlHeader.Appearance.Options.UseBackColor = true;
            pnlHeader.BorderStyle = BorderStyles.NoBorder;
            pnlHeader.Controls.Add(lblSub);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Size = new Size(760, 76);
            pnlHeader.TabIndex = 0;
            // 
            // lblSub
            // 
            lblSub.Appearance.Font = new Font("Cairo", 9.25F);
            lblSub.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
            lblSub.Appearance.Options.UseFont = true;
            lblSub.Appearance.Options.UseForeColor = true;
            lblSub.AutoSizeMode = LabelAutoSizeMode.None;
            lblSub.Dock = DockStyle.Fill;
            lblSub.Location = new Point(0, 43);
            lblSub.Name = "lblSub";
            lblSub.Padding = new Padding(14, 0, 14, 8);
            lblSub.Size = new Size(760, 33);
            lblSub.TabIndex = 1;
            // 
            // lblTitle
            // 
            lblTitle.Appearance.Font = new Font("Cairo", 13F, FontStyle.Bold);
            lblTitle.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.AutoSizeMode = LabelAutoSizeMode.None;
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Location = new Point(0, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Padding = new Padding(14, 8, 14, 0);
            lblTitle.Size = new Size(760, 43);
            lblTitle.TabIndex = 0;
            // 
            // pnlBody
            // 
            pnlBody.BorderStyle = BorderStyles.NoBorder;
            pnlBody.Controls.Add(layoutControl1);
            pnlBody.Dock = DockStyle.Fill;
            pnlBody.Location = new Point(0, 76);
            pnlBody.Name = "pnlBody";
            pnlBody.Padding = new Padding(1);
            pnlBody.Size = new Size(760, 334);
            pnlBody.TabIndex = 1;
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(LkpProject);
            layoutControl1.Controls.Add(CmbReportType);
            layoutControl1.Controls.Add(CmbTemplate);
            layoutControl1.Controls.Add(DtFrom);
            layoutControl1.Controls.Add(DtTo);
            layoutControl1.Controls.Add(ChkHideZeroRows);
            layoutControl1.Controls.Add(BtnPreview);
            layoutControl1.Controls.Add(BtnPrint);
            layoutControl1.Controls.Add(BtnPdf);
            layoutControl1.Controls.Add(BtnExcel);
            layoutControl1.Controls.Add(BtnClose);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(1, 1);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(758, 332);
            layoutControl1.TabIndex = 0;
            // 
            // LkpProject
            // 
            LkpProject.Location = new Point(22, 45);
            LkpProject.Name = "LkpProject";
            LkpProject.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpProject.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpProject.Properties.PopupView = viewProject;
            LkpProject.Size = new Size(510, 38);
            LkpProject.StyleController = layoutControl1;
            LkpProject.TabIndex = 0;
            // 
            // viewProject
            // 
            viewProject.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            viewProject.Name = "viewProject";
            viewProject.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewProject.OptionsView.ShowGroupPanel = false;
            // 
            // CmbReportType
            // 
            CmbReportType.Location = new Point(401, 87);
            CmbReportType.Name = "CmbReportType";
            CmbReportType.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            CmbReportType.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            CmbReportType.Size = new Size(131, 38);
            CmbReportType.StyleController = layoutControl1;
            CmbReportType.TabIndex = 1;
            // 
            // CmbTemplate
            // 
            CmbTemplate.Location = new Point(22, 87);
            CmbTemplate.Name = "CmbTemplate";
            CmbTemplate.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            CmbTemplate.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            CmbTemplate.Size = new Size(131, 38);
            CmbTemplate.StyleController = layoutControl1;
            CmbTemplate.TabIndex = 2;
            // 
            // DtFrom
            // 
            DtFrom.Location = new Point(401, 129);
            DtFrom.Name = "DtFrom";
            DtFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtFrom.Size = new Size(131, 38);
            DtFrom.StyleController = layoutControl1;
            DtFrom.TabIndex = 3;
            // 
            // DtTo
            // 
            DtTo.Location = new Point(22, 129);
            DtTo.Name = "DtTo";
            DtTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtTo.Size = new Size(131, 38);
            DtTo.StyleController = layoutControl1;
            DtTo.TabIndex = 4;
            // 
            // ChkHideZeroRows
            // 
            ChkHideZeroRows.Location = new Point(22, 171);
            ChkHideZeroRows.Name = "ChkHideZeroRows";
            ChkHideZeroRows.Properties.Caption = Localization2.UiStrings.HideZeroRowsCaption();
            ChkHideZeroRows.Size = new Size(710, 38);
            ChkHideZeroRows.StyleController = layoutControl1;
            ChkHideZeroRows.TabIndex = 5;
            // 
            // BtnPreview
            // 
            BtnPreview.Appearance.BackColor = Color.FromArgb(37, 99, 235);
            BtnPreview.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            BtnPreview.Appearance.ForeColor = Color.White;
            BtnPreview.Appearance.Options.UseBackColor = true;
            BtnPreview.Appearance.Options.UseFont = true;
            BtnPreview.Appearance.Options.UseForeColor = true;
            BtnPreview.Location = new Point(591, 249);
            BtnPreview.Name = "BtnPreview";
            BtnPreview.Size = new Size(144, 52);
            BtnPreview.StyleController = layoutControl1;
            BtnPreview.TabIndex = 6;
            BtnPreview.Text = Localization2.UiStrings.PreviewButtonText();
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(443, 249);
            BtnPrint.Name = "BtnPrint";
            BtnPrint.Size = new Size(142, 52);
            BtnPrint.StyleController = layoutControl1;
            BtnPrint.TabIndex = 7;
            BtnPrint.Text = Localization2.UiStrings.PrintText();
            // 
            // BtnPdf
            // 
            BtnPdf.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            BtnPdf.Appearance.Options.UseFont = true;
            BtnPdf.Location = new Point(295, 249);
            BtnPdf.Name = "BtnPdf";
            BtnPdf.Size = new Size(142, 52);
            BtnPdf.StyleController = layoutControl1;
            BtnPdf.TabIndex = 8;
            BtnPdf.Text = Localization2.UiStrings.PdfText();
            // 
            // BtnExcel
            // 
            BtnExcel.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            BtnExcel.Appearance.Options.UseFont = true;
            BtnExcel.Location = new Point(147, 249);
            BtnExcel.Name = "BtnExcel";
            BtnExcel.Size = new Size(142, 52);
            BtnExcel.StyleController = layoutControl1;
            BtnExcel.TabIndex = 9;
            BtnExcel.Text = Localization2.UiStrings.ExcelButtonText();
            // 
            // BtnClose
            // 
            BtnClose.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            BtnClose.Appearance.Options.UseFont = true;
            BtnClose.Location = new Point(22, 249);
            BtnClose.Name = "BtnClose";
            BtnClose.Size = new Size(119, 52);
            BtnClose.StyleController = layoutControl1;
            BtnClose.TabIndex = 10;
            BtnClose.Text = Localization2.UiStrings.CloseText();
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[]
            {
                layoutControlGroupOptions,
                emptySpaceItem1,
                layoutControlItemClose,
                layoutControlItemExcel,
                layoutControlItemPdf,
                layoutControlItemPrint,
                layoutControlItemPreview
            });
            Root.Name = "Root";
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 8, 8);
            Root.Size = new Size(758, 332);
            Root.TextVisible = false;
            // 
            // layoutControlGroupOptions
            // 
            layoutControlGroupOptions.AppearanceGroup.Font = new Font("Cairo", 10.5F, FontStyle.Bold);
            layoutControlGroupOptions.AppearanceGroup.Options.UseFont = true;
            layoutControlGroupOptions.Items.AddRange(new BaseLayoutItem[]
            {
                layoutControlItemProject,
                layoutControlItemReportType,
                layoutControlItemTemplate,
                layoutControlItemFrom,
                layoutControlItemTo,
                layoutControlItemHideZero
            });
            layoutControlGroupOptions.Location = new Point(0, 0);
            layoutControlGroupOptions.Name = "layoutControlGroupOptions";
            layoutControlGroupOptions.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            layoutControlGroupOptions.Size = new Size(742, 205);
            layoutControlGroupOptions.Text = Localization2.UiStrings.ReportOptionsGroupText();
            // 
            // layoutControlItemProject
            // 
            layoutControlItemProject.Control = LkpProject;
            layoutControlItemProject.Location = new Point(0, 0);
            layoutControlItemProject.Name = "layoutControlItemProject";
            layoutControlItemProject.Size = new Size(718, 42);
            layoutControlItemProject.Text = "اسم المشروع";
            // 
            // layoutControlItemReportType
            // 
            layoutControlItemReportType.Control = CmbReportType;
            layoutControlItemReportType.Location = new Point(379, 42);
            layoutControlItemReportType.Name = "layoutControlItemReportType";
            layoutControlItemReportType.Size = new Size(339, 42);
            layoutControlItemReportType.Text = Localization2.UiStrings.ReportTypeLabel();
            // 
            // layoutControlItemTemplate
            // 
            layoutControlItemTemplate.Control = CmbTemplate;
            layoutControlItemTemplate.Location = new Point(0, 42);
            layoutControlItemTemplate.Name = "layoutControlItemTemplate";
            layoutControlItemTemplate.Size = new Size(379, 42);
            layoutControlItemTemplate.Text = Localization2.UiStrings.TemplateLabel();
            // 
            // layoutControlItemFrom
            // 
            layoutControlItemFrom.Control = DtFrom;
            layoutControlItemFrom.Location = new Point(379, 84);
            layoutControlItemFrom.Name = "layoutControlItemFrom";
            layoutControlItemFrom.Size = new Size(339, 42);
            layoutControlItemFrom.Text = Localization2.UiStrings.FromDateLabel();
            // 
            // layoutControlItemTo
            // 
            layoutControlItemTo.Control = DtTo;
            layoutControlItemTo.Location = new Point(0, 84);
            layoutControlItemTo.Name = "layoutControlItemTo";
            layoutControlItemTo.Size = new Size(379, 42);
            layoutControlItemTo.Text = "إلى تاريخ";
            // 
            // layoutControlItemHideZero
            // 
            layoutControlItemHideZero.Control = ChkHideZeroRows;
            layoutControlItemHideZero.Location = new Point(0, 126);
            layoutControlItemHideZero.Name = "layoutControlItemHideZero";
            layoutControlItemHideZero.Size = new Size(718, 42);
            layoutControlItemHideZero.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            emptySpaceItem1.Location = new Point(0, 205);
            emptySpaceItem1.Name = "emptySpaceItem1";
            emptySpaceItem1.Size = new Size(742, 36);
            // 
            // layoutControlItemPreview
            // 
            layoutControlItemPreview.Control = BtnPreview;
            layoutControlItemPreview.Location = new Point(569, 241);
            layoutControlItemPreview.Name = "layoutControlItemPreview";
            layoutControlItemPreview.Size = new Size(148, 56);
            layoutControlItemPreview.TextVisible = false;
            // 
            // layoutControlItemPrint
            // 
            layoutControlItemPrint.Control = BtnPrint;
            layoutControlItemPrint.Location = new Point(421, 241);
            layoutControlItemPrint.Name = "layoutControlItemPrint";
            layoutControlItemPrint.Size = new Size(148, 56);
            layoutControlItemPrint.TextVisible = false;
            // 
            // layoutControlItemPdf
            // 
            layoutControlItemPdf.Control = BtnPdf;
            layoutControlItemPdf.Location = new Point(273, 241);
            layoutControlItemPdf.Name = "layoutControlItemPdf";
            layoutControlItemPdf.Size = new Size(148, 56);
            layoutControlItemPdf.TextVisible = false;
            // 
            // layoutControlItemExcel
            // 
            layoutControlItemExcel.Control = BtnExcel;
            layoutControlItemExcel.Location = new Point(125, 241);
            layoutControlItemExcel.Name = "layoutControlItemExcel";
            layoutControlItemExcel.Size = new Size(148, 56);
            layoutControlItemExcel.TextVisible = false;
            // 
            // layoutControlItemClose
            // 
            layoutControlItemClose.Control = BtnClose;
            layoutControlItemClose.Location = new Point(0, 241);
            layoutControlItemClose.Name = "layoutControlItemClose";
            layoutControlItemClose.Size = new Size(125, 56);
            layoutControlItemClose.TextVisible = false;
            // 
            // FrmProjectReportOptions
            // 
            AcceptButton = BtnPreview;
            CancelButton = BtnClose;
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(760, 410);
            Controls.Add(pnlBody);
            Controls.Add(pnlHeader);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AppForms.Projects.FrmProjectReportOptions";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "تقارير كشوفات المشاريع";
            ((System.ComponentModel.ISupportInitialize)pnlHeader).EndInit();
            pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlBody).EndInit();
            pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)LkpProject.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewProject).EndInit();
            ((System.ComponentModel.ISupportInitialize)CmbReportType.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)CmbTemplate.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)DtFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)DtFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)DtTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)DtTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkHideZeroRows.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroupOptions).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemProject).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemReportType).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTemplate).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemFrom).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTo).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemHideZero).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPreview).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPrint).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPdf).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemExcel).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemClose).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).EndInit();
            ResumeLayout(false);
        }
    }
}
