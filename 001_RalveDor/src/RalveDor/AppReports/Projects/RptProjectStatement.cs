/*
 * Shows a project account statement for a date range in a DevExpress grid and sends it to print
 * preview, PDF or other export formats. The constructor builds the controls, configures the grid
 * columns and sets the default dates. The Load event fills the project lookup, and each lookup
 * change stores the chosen project's id and name and refreshes the caption label. The load button
 * fetches the statement on a background thread into _dataSource. Print and export reuse that table
 * with a caption built from the stored project name. Overlapping loads are coordinated through the
 * shared _cts and _overlay fields.
 */
#nullable enable

using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Projects
{
    /// <summary>
    /// كشف حساب مشروع — فترة + تقرير PDF.
    /// </summary>
    public class RptProjectStatement : XtraForm
    {
        /// <summary>
        /// Used both for the project lookup rows and for the statement table itself.
        /// </summary>
        private readonly ProjectReportsDataService _data = new ProjectReportsDataService();
        /// <summary>
        /// Builds the report objects used by print preview and by PDF export.
        /// </summary>
        private readonly ProjectReportsPrintExportService _print = new ProjectReportsPrintExportService();

        /// <summary>
        /// Holds the last loaded statement and stays null until a load succeeds. The print and
        /// export handlers check it for null or zero rows before they use it.
        /// </summary>
        private DataTable? _dataSource;
        /// <summary>
        /// Replaced on every load after the previous source is cancelled. Its token is observed by
        /// Task.Run and by a single check before the data call starts.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Kept in a field so the finally block in LoadDataAsync can close the overlay it opened.
        /// </summary>
        private IOverlaySplashScreenHandle? _overlay;
        /// <summary>
        /// Starts at 0 and falls back to 0 whenever the lookup value is null or not an integer. It
        /// is passed unchanged to LoadProjectStatement.
        /// </summary>
        private int _selectedProjectId;
        private string _selectedProjectName = "الكل";

        /// <summary>
        /// Stays null, so Dispose skips it unless something assigns it.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;
        private LayoutControl layoutControl1 = null!;
        private LayoutControlGroup Root = null!;
        private DateEdit TxtDateFrom = null!;
        private DateEdit TxtDateTo = null!;
        private GridLookUpEdit LkpProjects = null!;
        private GridView gridViewProjects = null!;
        private SimpleButton BtnLoad = null!;
        private SimpleButton BtnPrint = null!;
        private SimpleButton BtnExport = null!;
        private SimpleButton BtnExportPdf = null!;
        private DevExpress.XtraGrid.GridControl Gc = null!;
        private GridView Gv = null!;
        private LabelControl LblReportInfo = null!;
        private LayoutControlGroup layoutControlGroup1 = null!;
        private LayoutControlItem layoutControlItemDateFrom = null!;
        private LayoutControlItem layoutControlItemDateTo = null!;
        private LayoutControlItem layoutControlItemProjects = null!;
        private LayoutControlItem layoutControlItemLoad = null!;
        private LayoutControlItem layoutControlItemPrint = null!;
        private LayoutControlItem layoutControlItemExport = null!;
        private LayoutControlItem layoutControlItemExportPdf = null!;
        private LayoutControlItem layoutControlItemGrid = null!;
        private LayoutControlItem layoutControlItemInfo = null!;

        public RptProjectStatement()
        {
            InitializeComponent();
            // Hides the layout item of the dedicated PDF button. PDF output is still reachable
            // through the choice dialog in BtnExport_Click.
            layoutControlItemExportPdf.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // Has to run after InitializeComponent, because ApplyGridDesign reads Gc.MainView,
            // which the designer code sets to Gv.
            ApplyGridDesign();

            // Fills both date editors before Load runs, so the first UpdateReportInfo call,
            // triggered by the lookup, formats real dates.
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo, 0);
        }

        // ====================================================================
        // Load
        // ====================================================================

        private void RptProjectStatement_Load(object? sender, EventArgs e)
        {
            // The lookup is filled on Load rather than in the constructor.
            LoadProjectsLookup();
        }

        private void LoadProjectsLookup()
        {
            // Asks the data service to include its extra all-projects row alongside the real
            // projects.
            var dt = _data.LoadProjectsLookup(includeAllRow: true);
            LkpProjects.Properties.DataSource = dt;
            LkpProjects.Properties.DisplayMember = "project_name";
            LkpProjects.Properties.ValueMember = "id";
            LkpProjects.Properties.NullText = "الكل";
            LkpProjects.Properties.PopupSizeable = false;
            // Generates columns from the data source, but the block below clears them and adds
            // four fixed columns. That block only runs if a popup view exists.
            LkpProjects.Properties.PopulateViewColumns();
            var view = LkpProjects.Properties.View;
            if (view is not null)
            {
                view.Columns.Clear();
                view.Columns.AddVisible("id", "الرقم").Width = 90;
                view.Columns.AddVisible("project_name", "اسم المشروع").Width = 220;
                view.Columns.AddVisible("project_code", "الكود").Width = 150;
                view.Columns.AddVisible("status", "الحالة").Width = 100;
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ColumnAutoWidth = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            }
            // Removing the handler before adding it keeps a single subscription if this method
            // runs more than once.
            LkpProjects.EditValueChanged -= LkpProjects_EditValueChanged;
            LkpProjects.EditValueChanged += LkpProjects_EditValueChanged;
            // Setting the value after subscribing fires the handler. This sets the selected id and
            // name and the info label from the lookup itself.
            LkpProjects.EditValue = 0;
        }

        private void LkpProjects_EditValueChanged(object? sender, EventArgs e)
        {
            // Resets both values first, so a null or unparsable value leaves 0 and empty display
            // text leaves the default name.
            _selectedProjectId = 0;
            _selectedProjectName = "الكل";
            // For example, an EditValue of 12 becomes the string "12" and is parsed to 12. A null
            // EditValue keeps the id at 0.
            if (LkpProjects.EditValue != null && int.TryParse(LkpProjects.EditValue.ToString(), out int pid))
                _selectedProjectId = pid;
            // The name comes from the editor's displayed text, trimmed, not from the lookup's data
            // row.
            if (!string.IsNullOrWhiteSpace(LkpProjects.Text))
                _selectedProjectName = LkpProjects.Text.Trim();
            UpdateReportInfo();
        }

        // ====================================================================
        // Grid design
        // ====================================================================

        private void ApplyGridDesign()
        {
            // If the main view is not a GridView, no columns, styling or row-style handler are
            // applied at all.
            if (Gc.MainView is not GridView gv) return;

            gv.Appearance.HeaderPanel.Font = new Font("Cairo", 9F, FontStyle.Bold);
            gv.Appearance.Row.Font = new Font("Cairo", 9F);
            gv.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            gv.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsView.ColumnAutoWidth = false;
            gv.OptionsBehavior.ReadOnly = true;
            gv.OptionsBehavior.Editable = false;
            gv.OptionsSelection.EnableAppearanceFocusedCell = false;
            gv.ColumnPanelRowHeight = 34;
            gv.RowHeight = 28;
            gv.OptionsView.RowAutoHeight = true;
            // Drops any columns the grid already holds so only the fixed set built below remains.
            gv.Columns.Clear();

            BuildColumns(gv);
            // The same unsubscribe-then-subscribe pattern prevents a double RowStyle handler if
            // the design is applied again.
            gv.RowStyle -= Gv_RowStyle;
            gv.RowStyle += Gv_RowStyle;

            // Runs after BuildColumns so the layout helper acts on the finished column set.
            ArabicReportLayoutHelper.ApplyGridLayout(gv);
        }

        private static void BuildColumns(GridView gv)
        {
            // The rtl argument only matters when numeric is true. For the non-numeric calls that
            // pass it, it has no effect.
            AddGridColumn(gv, "id", "رقم المشروع", 90);
            AddGridColumn(gv, "project_name", "اسم المشروع", 170);
            AddGridColumn(gv, "log_date", "التاريخ", 90, false, true);
            AddGridColumn(gv, "handle_no", "الرقم", 100, false, true);
            AddGridColumn(gv, "log_type", "النوع", 95, false, true);
            AddGridColumn(gv, "status", "الحالة", 170);
            AddGridColumn(gv, "work_description", "الوصف", 260);
            AddGridColumn(gv, "debit_amount", "مدين", 110, true, true);
            AddGridColumn(gv, "credit_amount", "دائن", 110, true, true);
            AddGridColumn(gv, "payment_method", "الدفع", 110, true, true);
            AddGridColumn(gv, "running_balance", "الرصيد", 120, true, true);
            AddGridColumn(gv, "tab_no", "الدفتر", 70);
        }

        private static void AddGridColumn(
            GridView gv, string field, string caption, int width,
            bool numeric = false, bool rtl = true)
        {
            var column = gv.Columns.AddVisible(field, caption);
            column.Width = width;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            // Numeric columns get number formatting and Near cell alignment.
            if (numeric)
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                // Every numeric column added in BuildColumns passes rtl as true. All of them
                // therefore use MelroliaMoneyPrint.BaseColumnFormat rather than "N2".
                column.DisplayFormat.FormatString = rtl
                    ? MelroliaMoneyPrint.BaseColumnFormat
                    : "N2";
                column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;
            }

            // Any field containing "date" in any letter case gets the date format. Of the built
            // columns, only log_date matches. Because this check runs after the numeric block, a
            // numeric field whose name contained "date" would end up date-formatted.
            if (field.IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0 ||
                field == "log_date")
            {
                column.DisplayFormat.FormatType = FormatType.DateTime;
                column.DisplayFormat.FormatString = "yyyy-MM-dd";
            }
            // Applied last so the helper sees each column's final format and alignment.
            ArabicReportLayoutHelper.ApplyGridColumnLayout(column);
        }

        private void Gv_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles denote rows that are not data rows, so they keep the default style.
            if (sender is not GridView gv || e.RowHandle < 0) return;
            var row = gv.GetDataRow(e.RowHandle);
            // The row_type column is optional. Without it, every row keeps the default look.
            if (row == null || !row.Table.Columns.Contains("row_type")) return;
            var rowType = Convert.ToString(row["row_type"]);
            // Only the exact, case-sensitive values "Header" and "Summary" are styled.
            // HighPriority lets these colours take precedence over the focused and selected row
            // appearance.
            if (rowType == "Header")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(235, 245, 255);
                e.Appearance.ForeColor = Color.FromArgb(31, 78, 121);
                e.HighPriority = true;
            }
            else if (rowType == "Summary")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(220, 230, 250);
                e.Appearance.ForeColor = Color.FromArgb(0, 0, 150);
                e.HighPriority = true;
            }
        }

        // ====================================================================
        // Load data
        // ====================================================================

        private async Task LoadDataAsync()
        {
            // Only the date parts are compared, so a single-day range with equal dates is
            // accepted. This early return happens before any UI state changes.
            if (TxtDateTo.DateTime.Date < TxtDateFrom.DateTime.Date)
            {
                MessageBox.Show(
                    "تاريخ النهاية يجب أن يكون بعد البداية.",
                    "تنبيه",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Cancels the previous load's token before creating a new source for this load.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            SetLoadingUi(isLoading: true);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                // Inputs are read on the UI thread before Task.Run, so the background delegate
                // never touches controls.
                int projectId = _selectedProjectId;
                DateTime from = TxtDateFrom.DateTime.Date;
                DateTime to = TxtDateTo.DateTime.Date;

                // ConfigureAwait(true) resumes on the UI thread, which the grid binding and label
                // updates below require.
                var result = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return _data.LoadProjectStatement(projectId, from, to);
                }, ct).ConfigureAwait(true);

                // An empty result is still bound, which clears the grid before the message below
                // is shown.
                _dataSource = result;
                Gc.DataSource = _dataSource;
                RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(Gc.MainView as DevExpress.XtraGrid.Views.Grid.GridView, "RptProjectStatement::MelroliaUiPerformanceHelper.SafeBestFitColumns", 150);
                UpdateReportInfo();

                if ((_dataSource?.Rows.Count ?? 0) == 0)
                {
                    MessageBox.Show(
                        "لا توجد حركات للمشروع خلال الفترة المحددة",
                        "معلومة",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException) { /* تم الإلغاء */ }
            catch (Exception ex)
            {
                // Other exceptions are logged and reported here and not rethrown. The catch in
                // BtnLoad_Click only sees what escapes outside this try.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptProjectStatement::LoadDataAsync",
                    sourceForm: Name,
                    handlingAction: "تحميل كشف مشروع",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    "فشل تحميل بيانات كشف مشروع",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the controls are never left
                // disabled after a load starts.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetLoadingUi(isLoading: false);
            }
        }

        /// <summary>
        /// This is an async void event handler. The try/catch keeps any exception that escapes
        /// LoadDataAsync from reaching the message loop unhandled.
        /// </summary>
        private async void BtnLoad_Click(object? sender, EventArgs e)
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "RptProjectStatement::BtnLoad_Click", Name, null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Toggles every input and action button, including the hidden PDF button, so no print,
        /// export or new load can start mid-load.
        /// </summary>
        private void SetLoadingUi(bool isLoading)
        {
            BtnLoad.Enabled = !isLoading;
            BtnPrint.Enabled = !isLoading;
            BtnExport.Enabled = !isLoading;
            BtnExportPdf.Enabled = !isLoading;
            LkpProjects.Enabled = !isLoading;
            TxtDateFrom.Enabled = !isLoading;
            TxtDateTo.Enabled = !isLoading;
        }

        // ====================================================================
        // Print / PDF
        // ====================================================================

        private void BtnExport_Click(object? sender, EventArgs e)
        {
            // Export needs a loaded, non-empty statement.
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير", "تنبيه",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Aborts quietly when EnsureCanExport returns false.
            if (!MelroliaPrintCenterService.EnsureCanExport(this)) return;

            var choice = MelroliaPrintChoiceDialog.AskExport(
                this, MelroliaPrintTemplate.Analytical, null, Text,
                new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });
            if (choice.IsCancelled) return;
            // A PDF choice goes through this form's report, built from DefaultPrintColumns,
            // instead of the grid export. The chosen template is converted with TemplateAs.
            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                ExportPdfFile(choice.TemplateAs<ProjectReportsPrintExportService.ProjectReportTemplate>());
                return;
            }

            // Other formats are exported straight from the grid control, so they carry the grid's
            // columns and formatting rather than the print column list.
            ClsMain.Instance.ExportToExel(
                Text, Gc, this, format: choice.Format,
                pdfTemplate: MelroliaPrintTemplate.Analytical,
                formats: MelroliaExportFormats.Grid);
        }

        private void BtnPrint_Click(object? sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للطباعة", "تنبيه",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Unknown is treated as the user cancelling the template choice.
            var template = AskTemplate();
            if (template == ProjectReportsPrintExportService.ProjectReportTemplate.Unknown)
                return;
            // The report is disposed when this method exits.
            using var report = _print.CreateReport(
                _dataSource,
                Text,
                BuildReportCaption(),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                DefaultPrintColumns(),
                template);
            MelroliaReportLaunch.Preview(report, "RptProjectStatement");
        }

        private void BtnExportPdf_Click(object? sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير", "تنبيه", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            var template = AskTemplate();
            if (template == ProjectReportsPrintExportService.ProjectReportTemplate.Unknown)
                return;
            ExportPdfFile(template);
        }

        private void ExportPdfFile(ProjectReportsPrintExportService.ProjectReportTemplate template)
        {
            // The suggested file name is the form title with colons turned into dashes, plus a
            // local timestamp written with the invariant culture. For example, the time 14:05:09
            // becomes 140509.
            using var sfd = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "حفظ كملف PDF",
                FileName = Text.Replace(":", "-") + "-" +
                           DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + ".pdf"
            };
            // Cancelling the save dialog ends the method without building a report.
            if (sfd.ShowDialog() != DialogResult.OK) return;

            // The null-forgiving operator relies on both callers having already rejected a null or
            // empty _dataSource.
            using (var report = _print.CreateReport(
                _dataSource!,
                Text,
                BuildReportCaption(),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                DefaultPrintColumns(),
                template))
            {
                // Output guards are applied to the report before it is written to disk.
                MelroliaPrintCenterService.ApplyOutputGuards(report, "RptProjectStatement");
                report.ExportToPdf(sfd.FileName);
            }
            // The success message is reached only if ExportToPdf did not throw. There is no catch
            // here, so failures propagate to the calling click handler.
            MessageBox.Show("تم التصدير بنجاح", "تم", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>اختيار القالب قبل المعاينة/التصدير.</summary>
        private ProjectReportsPrintExportService.ProjectReportTemplate AskTemplate() =>
            MelroliaPrintChoiceDialog.AskTemplate(
                this, ProjectReportsPrintExportService.ProjectReportTemplate.Analytical);

        /// <summary>
        /// A blank or whitespace name falls back to the default text. A project named X yields
        /// "المشروع: X".
        /// </summary>
        private string BuildReportCaption()
        {
            string projectText = string.IsNullOrWhiteSpace(_selectedProjectName)
                ? "الكل"
                : _selectedProjectName;
            return "المشروع: " + projectText;
        }

        /// <summary>
        /// Reads the editors' current dates rather than the dates used for the last load. It runs
        /// only after a lookup change or a completed load.
        /// </summary>
        private void UpdateReportInfo()
        {
            LblReportInfo.Text = BuildReportCaption() +
                                 "   من " + TxtDateFrom.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                                 "   إلى " + TxtDateTo.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The nine weights sum to 1.00 (0.08+0.09+0.13+0.08+0.15+0.21+0.08+0.08+0.10). The list
        /// leaves out the grid's id, payment_method and tab_no columns, and only the three amount
        /// fields are marked Numeric.
        /// </summary>
        private System.Collections.Generic.List<ProjectReportsPrintExportService.PrintColumn>
            DefaultPrintColumns() =>
            new()
            {
                new() { FieldName = "log_date",          Caption = "التاريخ", Weight = 0.08f },
                new() { FieldName = "handle_no",         Caption = "الرقم",   Weight = 0.09f },
                new() { FieldName = "project_name",      Caption = "المشروع", Weight = 0.13f },
                new() { FieldName = "log_type",          Caption = "النوع",   Weight = 0.08f },
                new() { FieldName = "status",            Caption = "الحالة",  Weight = 0.15f },
                new() { FieldName = "work_description",  Caption = "الوصف",   Weight = 0.21f },
                new() { FieldName = "debit_amount",      Caption = "مدين",    Weight = 0.08f, Numeric = true },
                new() { FieldName = "credit_amount",     Caption = "دائن",    Weight = 0.08f, Numeric = true },
                new() { FieldName = "running_balance",   Caption = "الرصيد",  Weight = 0.10f, Numeric = true }
            };

        /// <summary>
        /// Disposes the designer container when it is non-null and then lets the base form release
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        // ====================================================================
        // Designer
        // ====================================================================

        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            BtnExportPdf = new SimpleButton();
            LblReportInfo = new LabelControl();
            BtnExport = new SimpleButton();
            BtnPrint = new SimpleButton();
            Gc = new DevExpress.XtraGrid.GridControl();
            Gv = new GridView();
            TxtDateFrom = new DateEdit();
            TxtDateTo = new DateEdit();
            BtnLoad = new SimpleButton();
            LkpProjects = new GridLookUpEdit();
            gridViewProjects = new GridView();
            Root = new LayoutControlGroup();
            layoutControlGroup1 = new LayoutControlGroup();
            layoutControlItemDateTo = new LayoutControlItem();
            layoutControlItemDateFrom = new LayoutControlItem();
            layoutControlItemProjects = new LayoutControlItem();
            layoutControlItemExport = new LayoutControlItem();
            layoutControlItemPrint = new LayoutControlItem();
            layoutControlItemLoad = new LayoutControlItem();
            layoutControlItemExportPdf = new LayoutControlItem();
            layoutControlItemInfo = new LayoutControlItem();
            layoutControlItemGrid = new LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpProjects.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewProjects).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemDateTo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemDateFrom).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemProjects).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemExport).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPrint).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemLoad).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemExportPdf).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemInfo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemGrid).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(BtnExportPdf);
            layoutControl1.Controls.Add(LblReportInfo);
            layoutControl1.Controls.Add(BtnExport);
            layoutControl1.Controls.Add(BtnPrint);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Controls.Add(TxtDateFrom);
            layoutControl1.Controls.Add(TxtDateTo);
            layoutControl1.Controls.Add(BtnLoad);
            layoutControl1.Controls.Add(LkpProjects);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1240, 760);
            layoutControl1.TabIndex = 0;
            // 
            // BtnExportPdf
            // 
            BtnExportPdf.Appearance.Font = new Font("Cairo", 9F);
            BtnExportPdf.Appearance.Options.UseFont = true;
            BtnExportPdf.Location = new Point(22, 87);
            BtnExportPdf.Name = "BtnExportPdf";
            BtnExportPdf.Size = new Size(289, 30);
            BtnExportPdf.StyleController = layoutControl1;
            BtnExportPdf.TabIndex = 9;
            BtnExportPdf.Text = "تصدير PDF";
            BtnExportPdf.Click += BtnExportPdf_Click;
            // 
            // LblReportInfo
            // 
            LblReportInfo.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            LblReportInfo.Appearance.ForeColor = Color.FromArgb(0, 0, 150);
            LblReportInfo.Appearance.Options.UseFont = true;
            LblReportInfo.Appearance.Options.UseForeColor = true;
            LblReportInfo.AutoSizeMode = LabelAutoSizeMode.None;
            LblReportInfo.Location = new Point(8, 141);
            LblReportInfo.Name = "LblReportInfo";
            LblReportInfo.Size = new Size(1224, 30);
            LblReportInfo.StyleController = layoutControl1;
            LblReportInfo.TabIndex = 8;
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new Font("Cairo", 9F);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(317, 87);
            BtnExport.Name = "BtnExport";
            BtnExport.Size = new Size(293, 30);
            BtnExport.StyleController = layoutControl1;
            BtnExport.TabIndex = 6;
            BtnExport.Text = "تصدير";
            BtnExport.Click += BtnExport_Click;
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font("Cairo", 9F);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(616, 87);
            BtnPrint.Name = "BtnPrint";
            BtnPrint.Size = new Size(297, 30);
            BtnPrint.StyleController = layoutControl1;
            BtnPrint.TabIndex = 5;
            BtnPrint.Text = "طباعة";
            BtnPrint.Click += BtnPrint_Click;
            // 
            // Gc
            // 
            Gc.Location = new Point(18, 178);
            Gc.MainView = Gv;
            Gc.Name = "Gc";
            Gc.Size = new Size(1204, 572);
            Gc.TabIndex = 8;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new Font("Cairo", 9F);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new Font("Cairo", 9F);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = "Gv";
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new Point(317, 43);
            TxtDateFrom.Name = "TxtDateFrom";
            TxtDateFrom.Properties.Appearance.Font = new Font("Cairo", 9F);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Size = new Size(223, 30);
            TxtDateFrom.StyleController = layoutControl1;
            TxtDateFrom.TabIndex = 1;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new Point(18, 43);
            TxtDateTo.Name = "TxtDateTo";
            TxtDateTo.Properties.Appearance.Font = new Font("Cairo", 9F);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Size = new Size(217, 30);
            TxtDateTo.StyleController = layoutControl1;
            TxtDateTo.TabIndex = 2;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new Font("Cairo", 9F);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(919, 87);
            BtnLoad.Name = "BtnLoad";
            BtnLoad.Size = new Size(299, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 3;
            BtnLoad.Text = "عرض";
            BtnLoad.Click += BtnLoad_Click;
            // 
            // LkpProjects
            // 
            LkpProjects.Location = new Point(616, 43);
            LkpProjects.Name = "LkpProjects";
            LkpProjects.Properties.Appearance.Font = new Font("Cairo", 9F);
            LkpProjects.Properties.Appearance.Options.UseFont = true;
            LkpProjects.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpProjects.Properties.NullText = "الكل";
            LkpProjects.Properties.PopupView = gridViewProjects;
            LkpProjects.Size = new Size(506, 30);
            LkpProjects.StyleController = layoutControl1;
            LkpProjects.TabIndex = 0;
            // 
            // gridViewProjects
            // 
            gridViewProjects.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridViewProjects.Name = "gridViewProjects";
            gridViewProjects.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridViewProjects.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup1, layoutControlItemInfo, layoutControlItemGrid });
            Root.Name = "Root";
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new Size(1240, 760);
            Root.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.AppearanceGroup.Font = new Font("Cairo", 9F, FontStyle.Bold);
            layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] { layoutControlItemDateTo, layoutControlItemDateFrom, layoutControlItemProjects, layoutControlItemExport, layoutControlItemPrint, layoutControlItemLoad, layoutControlItemExportPdf });
            layoutControlGroup1.Location = new Point(0, 0);
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new Size(1234, 133);
            layoutControlGroup1.Text = "معايير التقرير";
            // 
            // layoutControlItemDateTo
            // 
            layoutControlItemDateTo.AppearanceItemCaption.Font = new Font("Cairo", 9F);
            layoutControlItemDateTo.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemDateTo.Control = TxtDateTo;
            layoutControlItemDateTo.Location = new Point(0, 0);
            layoutControlItemDateTo.Name = "layoutControlItemDateTo";
            layoutControlItemDateTo.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItemDateTo.Size = new Size(295, 44);
            layoutControlItemDateTo.Text = "إلى تاريخ";
            layoutControlItemDateTo.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItemDateTo.TextToControlDistance = 5;
            // 
            // layoutControlItemDateFrom
            // 
            layoutControlItemDateFrom.AppearanceItemCaption.Font = new Font("Cairo", 9F);
            layoutControlItemDateFrom.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemDateFrom.Control = TxtDateFrom;
            layoutControlItemDateFrom.Location = new Point(295, 0);
            layoutControlItemDateFrom.Name = "layoutControlItemDateFrom";
            layoutControlItemDateFrom.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItemDateFrom.Size = new Size(301, 44);
            layoutControlItemDateFrom.Text = "من تاريخ";
            layoutControlItemDateFrom.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItemDateFrom.TextToControlDistance = 5;
            // 
            // layoutControlItemProjects
            // 
            layoutControlItemProjects.AppearanceItemCaption.Font = new Font("Cairo", 9F);
            layoutControlItemProjects.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItemProjects.Control = LkpProjects;
            layoutControlItemProjects.Location = new Point(596, 0);
            layoutControlItemProjects.Name = "layoutControlItemProjects";
            layoutControlItemProjects.Size = new Size(606, 44);
            layoutControlItemProjects.Text = "المشروع";
            // 
            // layoutControlItemExport
            // 
            layoutControlItemExport.Control = BtnExport;
            layoutControlItemExport.Location = new Point(295, 44);
            layoutControlItemExport.Name = "layoutControlItemExport";
            layoutControlItemExport.Size = new Size(299, 36);
            layoutControlItemExport.TextVisible = false;
            // 
            // layoutControlItemPrint
            // 
            layoutControlItemPrint.Control = BtnPrint;
            layoutControlItemPrint.Location = new Point(594, 44);
            layoutControlItemPrint.Name = "layoutControlItemPrint";
            layoutControlItemPrint.Size = new Size(303, 36);
            layoutControlItemPrint.TextVisible = false;
            // 
            // layoutControlItemLoad
            // 
            layoutControlItemLoad.Control = BtnLoad;
            layoutControlItemLoad.Location = new Point(897, 44);
            layoutControlItemLoad.Name = "layoutControlItemLoad";
            layoutControlItemLoad.Size = new Size(305, 36);
            layoutControlItemLoad.TextVisible = false;
            // 
            // layoutControlItemExportPdf
            // 
            layoutControlItemExportPdf.Control = BtnExportPdf;
            layoutControlItemExportPdf.Location = new Point(0, 44);
            layoutControlItemExportPdf.Name = "layoutControlItemExportPdf";
            layoutControlItemExportPdf.Size = new Size(295, 36);
            layoutControlItemExportPdf.TextVisible = false;
            // 
            // layoutControlItemInfo
            // 
            layoutControlItemInfo.Control = LblReportInfo;
            layoutControlItemInfo.Location = new Point(0, 133);
            layoutControlItemInfo.MaxSize = new Size(0, 35);
            layoutControlItemInfo.MinSize = new Size(38, 35);
            layoutControlItemInfo.Name = "layoutControlItemInfo";
            layoutControlItemInfo.Padding = new DevExpress.XtraLayout.Utils.Padding(5, 5, 5, 0);
            layoutControlItemInfo.Size = new Size(1234, 35);
            layoutControlItemInfo.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItemInfo.TextVisible = false;
            // 
            // layoutControlItemGrid
            // 
            layoutControlItemGrid.Control = Gc;
            layoutControlItemGrid.Location = new Point(0, 168);
            layoutControlItemGrid.Name = "layoutControlItemGrid";
            layoutControlItemGrid.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 7, 7);
            layoutControlItemGrid.Size = new Size(1234, 586);
            layoutControlItemGrid.TextVisible = false;
            // 
            // RptProjectStatement
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1240, 760);
            Controls.Add(layoutControl1);
            Name = "RptProjectStatement";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "كشف حساب مشروع";
            Load += RptProjectStatement_Load;
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpProjects.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewProjects).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemDateTo).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemDateFrom).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemProjects).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemExport).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPrint).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemLoad).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemExportPdf).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemInfo).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemGrid).EndInit();
            ResumeLayout(false);
        }
    }
}
