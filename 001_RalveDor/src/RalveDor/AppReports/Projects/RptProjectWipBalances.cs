/*
 * A Windows Forms report screen that loads per-project work-in-progress balances into a DevExpress
 * grid and offers print preview, Excel-style export and PDF export of the loaded rows. The
 * constructor builds the grid columns and default dates, and the Load event fills the project
 * lookup, whose change handler keeps the selected id and name in fields. Pressing load validates
 * the dates and runs the data query on a worker thread with a busy overlay and disabled inputs,
 * then binds the result to the grid. Print and export read the same cached DataTable and refuse to
 * run until a load has returned rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraReports.UI;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Projects
{
    public class RptProjectWipBalances : XtraForm
    {
        /// <summary>
        /// Last loaded result, shared by the grid, print and both export paths; it stays null until
        /// the first successful load, and the print and export handlers check it for null or zero
        /// rows.
        /// </summary>
        DataTable _dataSource;
        /// <summary>
        /// Replaced on every load; the previous source is cancelled first so an earlier pending
        /// load can stop before its query starts.
        /// </summary>
        System.Threading.CancellationTokenSource _cts;
        IOverlaySplashScreenHandle _overlay;
        readonly ProjectReportsDataService _data = new ProjectReportsDataService();
        readonly ProjectReportsPrintExportService _print = new ProjectReportsPrintExportService();
        /// <summary>
        /// 0 stands for all projects, matching the default name in the next field.
        /// </summary>
        int _selectedProjectId;
        string _selectedProjectName = "جميع المشاريع";

        /// <summary>
        /// InitializeComponent must run first because ConfigureGrid reads Gc.MainView and the date
        /// guard needs the date editors to exist. Hiding the PDF layout item hides BtnExportPdf, so
        /// PDF output from the visible buttons goes through BtnExport's format choice.
        /// </summary>
        public RptProjectWipBalances()
        {
            InitializeComponent();
            layoutControlItemExportPdf.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            ConfigureGrid();
            DaqiqReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
        }

        void OnLoad(object sender, EventArgs e)
        {
            LoadProjects();
        }

        void LoadProjects()
        {
            // The boolean argument is passed through to the data service as is.
            DataTable dt = _data.LoadProjectsLookup(true);

            LkpProjects.Properties.DataSource = dt;
            LkpProjects.Properties.DisplayMember = "النص";
            LkpProjects.Properties.ValueMember = "رقم_المشروع";
            LkpProjects.Properties.NullText = "اختر المشروع...";
            LkpProjects.Properties.PopupSizeable = false;
            LkpProjects.Properties.PopulateViewColumns();

            GridView view = LkpProjects.Properties.View;
            if (view != null)
            {
                // Replaces the auto-populated popup columns with four fixed ones; the field names
                // must match the lookup table's columns or the cells stay blank.
                view.Columns.Clear();
                view.Columns.AddVisible("معرف المشروع", "المعرف").Width = 90;
                view.Columns.AddVisible("اسم المشروع", "المشروع").Width = 220;
                view.Columns.AddVisible("العميل", "العميل").Width = 150;
                view.Columns.AddVisible("الحالة", "الحالة").Width = 100;
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ColumnAutoWidth = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            }

            // Removing before adding keeps a single subscription if LoadProjects is ever called
            // more than once.
            LkpProjects.EditValueChanged -= LkpProjects_EditValueChanged;
            LkpProjects.EditValueChanged += LkpProjects_EditValueChanged;
            // Setting 0 after the handler is attached lets the handler run and reset the cached id
            // and name to the all-projects defaults.
            LkpProjects.EditValue = 0;
        }

        void LkpProjects_EditValueChanged(object sender, EventArgs e)
        {
            // Reset first, so a null or non-numeric EditValue leaves id 0 and the default name
            // instead of the previous selection.
            _selectedProjectId = 0;
            _selectedProjectName = "جميع المشاريع";

            if (LkpProjects.EditValue != null && int.TryParse(LkpProjects.EditValue.ToString(), out int projectId))
            {
                _selectedProjectId = projectId;
            }

            // Empty or whitespace text keeps the default name; otherwise the trimmed display text
            // becomes the report title suffix.
            if (!string.IsNullOrWhiteSpace(LkpProjects.Text))
            {
                _selectedProjectName = LkpProjects.Text.Trim();
            }

            UpdateReportInfo();
        }

        void ConfigureGrid()
        {
            // Returns quietly if the main view is not a GridView, leaving the grid unconfigured.
            GridView view = Gc.MainView as GridView;
            if (view == null)
            {
                return;
            }

            view.Appearance.HeaderPanel.Font = new Font("Tajawal", 9, FontStyle.Bold);
            view.Appearance.Row.Font = new Font("Tajawal", 9, FontStyle.Regular);
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsBehavior.Editable = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.ColumnPanelRowHeight = 34;
            view.RowHeight = 28;
            view.OptionsView.RowAutoHeight = true;
            // Designer columns are cleared so CreateColumns alone decides the column set and
            // order.
            view.Columns.Clear();

            CreateColumns(view);
            view.RowStyle -= Gv_RowStyle;
            view.RowStyle += Gv_RowStyle;
            ArabicReportLayoutHelper.ApplyGridLayout(view);
        }

        void CreateColumns(GridView view)
        {
            CreateGridColumn(view, "معرف المشروع", "المعرف", 90);
            CreateGridColumn(view, "اسم المشروع", "المشروع", 190);
            CreateGridColumn(view, "العميل", "العميل", 160);
            CreateGridColumn(view, "الحالة", "الحالة", 85);
            CreateGridColumn(view, "تاريخ الإصدار", "تاريخ الإصدار", 110);
            CreateGridColumn(view, "الوصف", "الوصف", 240);
            CreateGridColumn(view, "مدين", "مدين", 120, money: true);
            CreateGridColumn(view, "دائن", "دائن", 120, money: true);
            // These field names must match the DataTable columns returned by
            // LoadProjectWipBalances; CreatePrintColumns repeats the same names for printing.
            CreateGridColumn(view, "الرصيد", "الرصيد", 130, money: true, absolute: true);
        }

        /// <summary>
        /// absolute defaults to true, so every money column here takes
        /// DaqiqMoneyPrint.BaseColumnFormat.
        /// </summary>
        void CreateGridColumn(GridView view, string fieldName, string caption, int width, bool money = false, bool absolute = true)
        {
            GridColumn column = view.Columns.AddVisible(fieldName, caption);
            column.Width = width;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;

            if (money)
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                column.DisplayFormat.FormatString = absolute ? DaqiqMoneyPrint.BaseColumnFormat : "#,##0.00;(#,##0.00);0.00";
                column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;
            }

            // Any field whose name contains "تاريخ" gets a date format; for example "تاريخ
            // الإصدار" displays as yyyy-MM-dd. This check runs after the money block, so a date
            // format would win if a field matched both.
            if (fieldName.IndexOf("تاريخ", StringComparison.OrdinalIgnoreCase) >= 0 || fieldName == "التاريخ")
            {
                column.DisplayFormat.FormatType = FormatType.DateTime;
                column.DisplayFormat.FormatString = "yyyy-MM-dd";
            }

            ArabicReportLayoutHelper.ApplyGridColumnLayout(column);
        }

        void Gv_RowStyle(object sender, RowStyleEventArgs e)
        {
            GridView view = sender as GridView;
            // Negative handles are not data rows, so GetDataRow would have nothing to style.
            if (view == null || e.RowHandle < 0)
            {
                return;
            }

            DataRow row = view.GetDataRow(e.RowHandle);
            // Tables without the "نوع الصف" column keep the default row look.
            if (row == null || !row.Table.Columns.Contains("نوع الصف"))
            {
                return;
            }

            string rowType = Convert.ToString(row["نوع الصف"]);
            // Two row types get bold, tinted styling: "إجمالي مشروع" and "إجمالي عام"; any other
            // value keeps the default appearance. HighPriority lets this styling override other
            // appearance settings such as selection.
            if (rowType == "إجمالي مشروع")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(235, 245, 255);
                e.Appearance.ForeColor = Color.FromArgb(31, 78, 121);
                e.HighPriority = true;
                return;
            }

            if (rowType == "إجمالي عام")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(220, 230, 250);
                e.Appearance.ForeColor = Color.FromArgb(0, 0, 150);
                e.HighPriority = true;
            }
        }

        async Task LoadReportAsync()
        {
            // Compares date parts only, so an end date equal to the start date passes.
            if (TxtDateTo.DateTime.Date < TxtDateFrom.DateTime.Date)
            {
                MessageBox.Show("تاريخ النهاية يجب أن يكون بعد تاريخ البداية.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cancelling only has effect if the old token is checked before its query starts;
            // ThrowIfCancellationRequested is the only check, and the data call itself receives no
            // token.
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken ct = _cts.Token;
            // SetLoading(false) disables the buttons and inputs until the finally block calls
            // SetLoading(true).
            SetLoading(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                // Id and end date are read on the UI thread into locals so the worker never
                // touches form fields or controls. Only these two values reach the data service;
                // the start date is used for validation and for the labels.
                int projectId = _selectedProjectId;
                DateTime to = TxtDateTo.DateTime.Date;
                _dataSource = await System.Threading.Tasks.Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return _data.LoadProjectWipBalances(projectId, to);
                }, ct).ConfigureAwait(true);

                // Bound even when null or empty, which clears any earlier result from the grid
                // before the no-data message appears.
                Gc.DataSource = _dataSource;
                DaqiqUiPerformanceHelper.SafeBestFitColumns(Gc.MainView as GridView);
                UpdateReportInfo();

                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات أعمال تحت التنفيذ في الفترة المحددة.", "لا توجد بيانات", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The error is logged with the reporting category and a caller tag, and then the
                // same text is shown to the user.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Reporting,
                    "تحميل تقرير أعمال تحت التنفيذ.",
                    "RptProjectWipBalances.LoadReportAsync",
                    null,
                    "حدث خطأ أثناء تحميل التقرير. تحقق من الفترة والمشروع ثم حاول مرة أخرى.");
                MessageBox.Show("حدث خطأ أثناء تحميل التقرير. تحقق من الفترة والمشروع ثم حاول مرة أخرى.", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, cancel and error, so the overlay is always closed and the
                // inputs are re-enabled.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetLoading(true);
            }
        }

        void SetLoading(bool loading)
        {
            BtnLoad.Enabled = loading;
            BtnPrint.Enabled = loading;
            BtnExport.Enabled = loading;
            BtnExportPdf.Enabled = loading;
            LkpProjects.Enabled = loading;
            TxtDateFrom.Enabled = loading;
            TxtDateTo.Enabled = loading;
        }

        async void BtnLoad_Click(object sender, EventArgs e)
        {
            // Passes the load method, a caller tag and the form Name to DaqiqUiGuard.RunAsync;
            // async void is needed because this is an event handler.
            await DaqiqUiGuard.RunAsync(LoadReportAsync, "RptProjectWipBalances.BtnLoad_Click", Name).ConfigureAwait(true);
        }

        void BtnExport_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Export stops if the print center service refuses permission for this form.
            if (!DaqiqPrintCenterService.EnsureCanExport(this))
            {
                return;
            }

            DaqiqPrintChoiceResult options = DaqiqPrintChoiceDialog.AskExport(
                this,
                DaqiqPrintTemplate.Analytical,
                null,
                Text,
                new DaqiqExportOptions { Formats = DaqiqExportFormats.Grid });
            if (options.IsCancelled)
            {
                return;
            }

            // A PDF choice goes through the same report pipeline as BtnExportPdf, with the
            // dialog's template converted to the project-report template type.
            if (options.Format == DaqiqExportFormat.Pdf)
            {
                ExportPdf(options.TemplateAs<ProjectReportsPrintExportService.ProjectReportTemplate>());
                return;
            }

            // Other formats export the on-screen grid directly, so export uses the grid's columns
            // and formats rather than CreatePrintColumns.
            RalveDor.Classes.ClsMain.Instance.ExportToExel(
                Text,
                Gc,
                this,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                options.Format,
                null,
                null,
                DaqiqPrintTemplate.Analytical,
                DaqiqExportFormats.Grid,
                null);
        }

        void BtnPrint_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للطباعة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Asks for a template with Analytical as the default; a Cancel result aborts before
            // any report is built.
            ProjectReportsPrintExportService.ProjectReportTemplate printTemplate = GetPrintTemplate();
            if (printTemplate == ProjectReportsPrintExportService.ProjectReportTemplate.Cancel)
            {
                return;
            }

            // Builds the report from the cached table, the title, both dates and the print column
            // list; the using block disposes the report once Preview returns.
            using (XtraReport report = _print.CreateReport(
                _dataSource,
                Text,
                GetReportTitle(),
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date,
                CreatePrintColumns(),
                printTemplate))
            {
                RalveDor.Classes.MelroliaReportLaunch.Preview(report, "أعمال تحت التنفيذ");
            }
        }

        void BtnExportPdf_Click(object sender, EventArgs e)
        {
            if (_dataSource == null || _dataSource.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ProjectReportsPrintExportService.ProjectReportTemplate printTemplate = GetPrintTemplate();
            if (printTemplate == ProjectReportsPrintExportService.ProjectReportTemplate.Cancel)
            {
                return;
            }

            ExportPdf(printTemplate);
        }

        /// <summary>
        /// The suggested file name is the form Text with spaces turned into underscores, followed
        /// by today's date as yyyyMMdd in invariant culture, e.g. "تفقد_أعمال_تحت_التنفيذ_" then
        /// the eight digits and ".pdf".
        /// </summary>
        void ExportPdf(ProjectReportsPrintExportService.ProjectReportTemplate printTemplate)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "PDF files (*.pdf)|*.pdf";
                sfd.Title = "حفظ تقرير أعمال تحت التنفيذ كـ PDF";
                sfd.FileName = Text.Replace(" ", "_") + "_" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".pdf";

                if (sfd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                using (XtraReport report = _print.CreateReport(
                    _dataSource,
                    Text,
                    GetReportTitle(),
                    TxtDateFrom.DateTime.Date,
                    TxtDateTo.DateTime.Date,
                    CreatePrintColumns(),
                    printTemplate))
                {
                    // Output guards are applied before ExportToPdf so they affect the written
                    // file; the success message appears only if the export does not throw.
                    DaqiqPrintCenterService.ApplyOutputGuards(report, "أعمال تحت التنفيذ");
                    report.ExportToPdf(sfd.FileName);
                }

                MessageBox.Show("تم تصدير التقرير إلى PDF بنجاح.", "اكتمل", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        ProjectReportsPrintExportService.ProjectReportTemplate GetPrintTemplate()
        {
            return DaqiqPrintChoiceDialog.AskTemplate(
                this,
                ProjectReportsPrintExportService.ProjectReportTemplate.Analytical);
        }

        string GetReportTitle()
        {
            // Falls back to "جميع المشاريع" when the cached name is empty, so the title always has
            // a project part.
            return "أعمال تحت التنفيذ - " + (string.IsNullOrWhiteSpace(_selectedProjectName) ? "جميع المشاريع" : _selectedProjectName);
        }

        void UpdateReportInfo()
        {
            // Both dates are formatted yyyy-MM-dd in invariant culture. The label is refreshed
            // only when the project changes and after a load, so editing a date alone does not
            // update it.
            LblReportInfo.Text = GetReportTitle() + " | من " + TxtDateFrom.DateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " إلى " + TxtDateTo.DateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        List<ProjectReportsPrintExportService.PrintColumn> CreatePrintColumns()
        {
            // Same fields and order as the grid columns, except that "الوصف" is captioned "البيان"
            // in print. Weight values are passed to CreateReport as given, and Numeric marks the
            // three money columns.
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "معرف المشروع", Caption = "المعرف", Weight = 0.08F },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "اسم المشروع", Caption = "المشروع", Weight = 0.20F },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "العميل", Caption = "العميل", Weight = 0.14F },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "الحالة", Caption = "الحالة", Weight = 0.08F },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "تاريخ الإصدار", Caption = "تاريخ الإصدار", Weight = 0.10F },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "الوصف", Caption = "البيان", Weight = 0.20F },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "مدين", Caption = "مدين", Weight = 0.08F, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "دائن", Caption = "دائن", Weight = 0.08F, Numeric = true },
                new ProjectReportsPrintExportService.PrintColumn { FieldName = "الرصيد", Caption = "الرصيد", Weight = 0.09F, Numeric = true }
            };
        }

        #region Designer
        /// <summary>
        /// Designer-created controls; ConfigureGrid and LoadProjects later change the grid and
        /// lookup settings set here.
        /// </summary>
        System.ComponentModel.IContainer components;
        LayoutControl layoutControl1;
        LayoutControlGroup Root;
        DateEdit TxtDateFrom;
        DateEdit TxtDateTo;
        GridLookUpEdit LkpProjects;
        GridView gridViewProjects;
        SimpleButton BtnLoad;
        SimpleButton BtnPrint;
        SimpleButton BtnExport;
        SimpleButton BtnExportPdf;
        GridControl Gc;
        GridView Gv;
        LabelControl LblReportInfo;
        LayoutControlGroup layoutControlGroup1;
        LayoutControlItem layoutControlItemDateFrom;
        LayoutControlItem layoutControlItemDateTo;
        LayoutControlItem layoutControlItemProjects;
        LayoutControlItem layoutControlItemLoad;
        LayoutControlItem layoutControlItemPrint;
        LayoutControlItem layoutControlItemExport;
        LayoutControlItem layoutControlItemExportPdf;
        LayoutControlItem layoutControlItemGrid;
        LayoutControlItem layoutControlItemInfo;

        protected override void Dispose(bool disposing)
        {
            // The container is disposed only when it is non-null.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Places every control inside layoutControl1 in a right-to-left form. It wires the four
        /// button Click handlers and Load to OnLoad, and makes BtnLoad the AcceptButton so Enter
        /// starts a load. The BeginInit and EndInit calls bracket all property setup.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            BtnExportPdf = new SimpleButton();
            LblReportInfo = new LabelControl();
            BtnExport = new SimpleButton();
            BtnPrint = new SimpleButton();
            Gc = new GridControl();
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
            BtnExportPdf.Appearance.Font = new Font("Tajawal", 9F);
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
            LblReportInfo.Appearance.Font = new Font("Tajawal", 9.75F, FontStyle.Bold);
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
            BtnExport.Appearance.Font = new Font("Tajawal", 9F);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(317, 87);
            BtnExport.Name = "BtnExport";
            BtnExport.Size = new Size(293, 30);
            BtnExport.StyleController = layoutControl1;
            BtnExport.TabIndex = 6;
            BtnExport.Text = "تصدير Excel";
            BtnExport.Click += BtnExport_Click;
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font("Tajawal", 9F);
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
            Gc.ViewCollection.AddRange(new BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new Font("Tajawal", 9F);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new Font("Tajawal", 9F);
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
            TxtDateFrom.Properties.Appearance.Font = new Font("Tajawal", 9F);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateFrom.Size = new Size(223, 30);
            TxtDateFrom.StyleController = layoutControl1;
            TxtDateFrom.TabIndex = 1;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new Point(18, 43);
            TxtDateTo.Name = "TxtDateTo";
            TxtDateTo.Properties.Appearance.Font = new Font("Tajawal", 9F);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateTo.Size = new Size(217, 30);
            TxtDateTo.StyleController = layoutControl1;
            TxtDateTo.TabIndex = 2;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new Font("Tajawal", 9F);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(919, 87);
            BtnLoad.Name = "BtnLoad";
            BtnLoad.Size = new Size(299, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 3;
            BtnLoad.Text = "عرض التقرير";
            BtnLoad.Click += BtnLoad_Click;
            // 
            // LkpProjects
            // 
            LkpProjects.Location = new Point(616, 43);
            LkpProjects.Name = "LkpProjects";
            LkpProjects.Properties.Appearance.Font = new Font("Tajawal", 9F);
            LkpProjects.Properties.Appearance.Options.UseFont = true;
            LkpProjects.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpProjects.Properties.NullText = "اختر المشروع...";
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
            layoutControlGroup1.AppearanceGroup.Font = new Font("Tajawal", 9F, FontStyle.Bold);
            layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] { layoutControlItemDateTo, layoutControlItemDateFrom, layoutControlItemProjects, layoutControlItemExport, layoutControlItemPrint, layoutControlItemLoad, layoutControlItemExportPdf });
            layoutControlGroup1.Location = new Point(0, 0);
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new Size(1234, 133);
            layoutControlGroup1.Text = "شاشة تفقد أعمال تحت التنفيذ";
            // 
            // layoutControlItemDateTo
            // 
            layoutControlItemDateTo.AppearanceItemCaption.Font = new Font("Tajawal", 9F);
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
            layoutControlItemDateFrom.AppearanceItemCaption.Font = new Font("Tajawal", 9F);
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
            layoutControlItemProjects.AppearanceItemCaption.Font = new Font("Tajawal", 9F);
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
            layoutControlItemInfo.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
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
            // RptProjectWipBalances
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1240, 760);
            Controls.Add(layoutControl1);
            Name = "تفقد أعمال تحت التنفيذ";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "تفقد أعمال تحت التنفيذ";
            Load += OnLoad;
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

        #endregion

    }
}
