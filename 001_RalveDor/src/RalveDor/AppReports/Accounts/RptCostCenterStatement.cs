/*
 * Shows a cost-center statement for a chosen date range in a DevExpress grid, and prints or
 * exports the loaded result. On load, the form fills the cost-center lookup and adds an 'all' row
 * with ID 0. The lookup's change handler keeps the selected ID and display name in fields.
 * Load_Data checks the inputs, builds the statement through KashfHisab on a background task under
 * an overlay, binds the returned DataTable, and records the range and name that produced it.
 * Print, Excel and PDF output all refuse to run until that table has rows, and they read the
 * recorded values rather than the current editors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// تقرير كشف حساب مركز التكلفة — التحميل في خيط خلفي مع شاشة انتظار.
    /// </summary>
    public class RptCostCenterStatement : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Copied from the date editors in Load_Data and read by the background build task, so the
        /// task sees the checked range rather than the live editors.
        /// </summary>
        private DateTime dFrom;
        private DateTime dTo;
        /// <summary>
        /// Supplies the lookup rows through Data_Get_Lkp and Dt_Get_Lkp. The table read from
        /// Dt_Get_Lkp receives the extra 'all' row and is then bound to the lookup.
        /// </summary>
        private readonly RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();
        /// <summary>
        /// Current lookup selection, passed to the build as CurrentCostCenterID, where 0 means all
        /// cost centers. Only the lookup handler and LoadCostCenterLookup change it.
        /// </summary>
        private int _selectedCenterId = 0;
        private string _selectedCenterName = "الكل";
        /// <summary>
        /// Snapshot taken after each completed build, together with _loadedFrom and _loadedTo.
        /// Print and PDF titles use it, so they describe the data in _dataSource even if the
        /// editors change afterwards.
        /// </summary>
        private string _loadedCenterName = "الكل";
        private DateTime _loadedFrom;
        private DateTime _loadedTo;
        /// <summary>
        /// Replaced on every load after the previous source is cancelled. OnFormClosing also
        /// cancels the current one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay shown over the grid while a load runs; Load_Data's finally block closes it and
        /// resets this field to null.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Last table returned by the build, which may be null or empty. Print and both export
        /// paths check it for rows before doing anything.
        /// </summary>
        private DataTable _dataSource;
        private readonly CostCenterStatementPrintExportService _printService = new CostCenterStatementPrintExportService();

        private IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DateEdit TxtDateFrom;
        private DateEdit TxtDateTo;
        private GridLookUpEdit LkpCostCenters;
        private GridView gridView1;
        private SimpleButton BtnLoad;
        private SimpleButton BtnPrint;
        private SimpleButton BtnExport;
        private SimpleButton BtnExportPdf;
        private DevExpress.XtraGrid.GridControl Gc;
        private GridView Gv;
        private LabelControl LblReportInfo;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;

        public RptCostCenterStatement()
        {
            InitializeComponent();
            // باقي الخصائص & تحسينات اللوت المنطقي تتم برمجياً دون المساس بالتصميم الأصلي
            layoutControlItem11.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // Grid columns are rebuilt here, before any data is bound. MelroliaReportDateGuard
            // then applies its default range to the two date editors.
            SetupGridAppearance();
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
        }

        #region Events

        private void RptCostCenterStatement_Load(object sender, EventArgs e)
        {
            LoadCostCenterLookup();
        }

        /// <summary>
        /// Fills the lookup and resets the selection to 'all'. The inserted row uses ID 0 and the
        /// name column 'الإسم', which is the display member passed to ConfigureGridLookup. DescR is
        /// set to DBNull only when the table has that column. If Dt_Get_Lkp is null, no row is
        /// added and the lookup is bound to null.
        /// </summary>
        private void LoadCostCenterLookup()
        {
            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // تأكد من وجود صف "الكل" في بداية DataTable
                if (!xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r => Convert.ToInt32(r["ID"]) == 0))
                {
                    // Inserted at index 0 so 'all' is the first popup row. It is skipped when any
                    // row already has ID 0, which avoids a second 'all' row if this method runs
                    // again on the same table.
                    var row = xCostCenter.Dt_Get_Lkp.NewRow();
                    row["ID"] = 0;
                    row["الإسم"] = "الكل";
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains("DescR"))
                    {
                        row["DescR"] = DBNull.Value;
                    }
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(row, 0);
                }
            }

            ConfigureGridLookup(LkpCostCenters, xCostCenter.Dt_Get_Lkp, "الإسم", "ID");
            
            // إزالة أي حدث قديم ثم ربط الحدث لتحديث القيم المختارة
            LkpCostCenters.EditValueChanged -= LkpCostCenters_EditValueChanged;
            // The designer already subscribes this handler. The removal just above pairs with this
            // add, so exactly one subscription remains and the handler runs once per change.
            LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;
            // Selecting ID 0 fires the handler, which may take the name from the editor text. The
            // two assignments below then set the fields to the 'all' state either way.
            LkpCostCenters.EditValue = 0;
            _selectedCenterId = 0;
            _selectedCenterName = "الكل";
        }

        /// <summary>
        /// Binds a table to a grid lookup and tunes its popup view. PopulateViewColumns must run
        /// before the column lookups below, because the value and caption columns exist only after
        /// it generates them from the data source.
        /// </summary>
        private void ConfigureGridLookup(GridLookUpEdit lookup, DataTable dataTable, string displayMember, string valueMember)
        {
            lookup.Properties.DataSource = dataTable;
            lookup.Properties.DisplayMember = displayMember;
            lookup.Properties.ValueMember = valueMember;
            lookup.Properties.NullText = "اختر مركز التكلفة";
            lookup.Properties.PopupSizeable = false;

            lookup.Properties.PopulateViewColumns();
            var gridView = lookup.Properties.View;
            if (gridView != null)
            {
                if (gridView.Columns[valueMember] != null)
                {
                    // Hides the key column so the popup shows names only, while EditValue still
                    // holds the ID.
                    gridView.Columns[valueMember].Visible = false;
                }
                if (gridView.Columns["DescR"] != null)
                {
                    gridView.Columns["DescR"].Caption = "مركز تكلفة";
                }
                if (gridView.Columns["الإسم"] != null)
                {
                    gridView.Columns["الإسم"].Caption = "الإسم";
                }
                gridView.OptionsView.ShowGroupPanel = false;
                gridView.OptionsView.ShowIndicator = false;
                gridView.OptionsView.ColumnAutoWidth = false;
                gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
                gridView.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            }
        }

        /// <summary>
        /// Resets to 'all' first, so a null or non-numeric EditValue yields ID 0; for example,
        /// EditValue 7 gives ID 7. The name comes from the editor's trimmed display text and stays
        /// 'الكل' when that text is blank.
        /// </summary>
        private void LkpCostCenters_EditValueChanged(object sender, EventArgs e)
        {
            _selectedCenterId = 0;
            _selectedCenterName = "الكل";

            if (LkpCostCenters.EditValue != null &&
                int.TryParse(LkpCostCenters.EditValue.ToString(), out int id))
            {
                _selectedCenterId = id;
            }

            if (!string.IsNullOrWhiteSpace(LkpCostCenters.Text))
            {
                _selectedCenterName = LkpCostCenters.Text.Trim();
            }
        }

        /// <summary>
        /// Rebuilds the columns of Gc's main view from scratch. It adds a serial column, then the
        /// text, money and days columns in display order, then per-column formats, hidden helper
        /// fields and the row-style handler. It returns without changes if the main view is not a
        /// GridView.
        /// </summary>
        private void SetupGridAppearance()
        {
            var view = Gc.MainView as GridView;
            if (view == null) return;

            // محاذاة العناوين والخلايا
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsBehavior.Editable = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;

            // تحسين العناوين
            view.ColumnPanelRowHeight = 34;
            view.RowHeight = 28;
            view.OptionsView.RowAutoHeight = true;

            // إزالة وإعادة إنشاء الأعمدة
            view.Columns.Clear();

            // After the Clear above, only the columns added in this method exist before binding.
            // This serial column is unbound, so the grid asks CustomUnboundColumnData for its
            // value on each row.
            var colSerial = view.Columns.AddVisible(
                "RowSerial",
                AppStrings.Report_ColumnCaptionSerial);
            colSerial.UnboundType = UnboundColumnType.Integer;
            colSerial.VisibleIndex = 0;
            colSerial.Width = 45;
            // The value is the row's index in the DataTable plus one, so numbering follows source
            // order, not the on-screen sort. The first source row shows 1 even if sorting moves it
            // to the bottom. The handler compares by reference, so it answers only for this column
            // instance.
            view.CustomUnboundColumnData += (sender, e) =>
            {
                if (ReferenceEquals(e.Column, colSerial) && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            // عمود التاريخ
            AddStyledColumn(view, "التاريخ", "Date1", 90, false, true);

            // عمود رقم القيد
            AddStyledColumn(view, "رقم القيد", "AccID", 95, false, true);

            AddStyledColumn(view, Strings.AccName, "ٌAccName", 95, false, true);

            AddStyledColumn(view, Strings.BranchName, "BranchName", 180, false, true);

            // عمود البيان
            AddStyledColumn(view, "البيان", "Description", 320, false, true);

            // أعمدة المبالغ - تنسيق محسن
            AddStyledColumn(view, Strings.Debit, Strings.Debit, 110, true, true);

            AddStyledColumn(view, Strings.credit, Strings.credit, 110, true, true);

            AddStyledColumn(view, "له/عليه", "Tarsedh", 110, true, true);

            AddStyledColumn(view, "ق/س", "Tareed", 120, true, true);

            // عمود الأيام
            AddStyledColumn(view, "مدة الحساب", "DaysBalance", 70, false, true);

            // تنسيق خاص للأعمدة
            if (view.Columns["التاريخ"] != null)
            {
                // Looked up by the first argument given to AddStyledColumn, which that method uses
                // as the field name. The format "d" is the current culture's short date pattern.
                view.Columns["التاريخ"].DisplayFormat.FormatType = FormatType.DateTime;
                view.Columns["التاريخ"].DisplayFormat.FormatString = "d";
            }

            if (view.Columns["البيان"] != null)
            {
                // The memo editor is added to the grid's repository items before it is assigned as
                // the column editor.
                var memoEdit = new RepositoryItemMemoEdit();
                Gc.RepositoryItems.Add(memoEdit);
                view.Columns["البيان"].ColumnEdit = memoEdit;
                view.Columns["البيان"].AppearanceCell.TextOptions.WordWrap = WordWrap.NoWrap;
            }

            // إزالة الأعمدة المساعدة غير الضرورية
            string[] hiddenColumnNames = { "ID", "Number", "SortOrder", "RowType", "ID", "الإسم" };
            // Hides each listed field only if such a column exists. ColumnByFieldName returns null
            // for absent names, and those are skipped.
            foreach (string colName in hiddenColumnNames)
            {
                GridColumn col = view.Columns.ColumnByFieldName(colName);
                if (col != null)
                {
                    col.Visible = false;
                }
            }

            // تنسيق إضافي للأسطر المختلفة (الصف الأول، الصف الأخير، العنوان)
            view.RowStyle -= View_RowStyle;
            // The removal before this add keeps the handler from being attached twice if this
            // method runs more than once on the same view.
            view.RowStyle += View_RowStyle;
            ArabicReportLayoutHelper.ApplyGridLayout(view);
            ArabicReportLayoutHelper.ApplyGridLayout(view);
        }

        /// <summary>
        /// Adds a visible column with a fixed width and a centered header. For money columns, the
        /// format is MelroliaMoneyPrint.BaseColumnFormat when centerTextual is true and "n2"
        /// otherwise, and cells align Near; every call in this form passes true. The shared Arabic
        /// layout helper runs last, after these settings.
        /// </summary>
        private void AddStyledColumn(GridView view, string fieldName, string caption, int width, bool isMoney = false, bool centerTextual = true)
        {
            var col = view.Columns.AddVisible(fieldName, caption);
            col.Width = width;
            col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            if (isMoney)
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = centerTextual ? MelroliaMoneyPrint.BaseColumnFormat : "n2";
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            }

            ArabicReportLayoutHelper.ApplyGridColumnLayout(col);
        }

        // تنسيق الصفوف المختلفة (بداية/عنوان/إجمالي/بقية)
        // الصف الأول "بداية المدة" يستعرض التاريخ والنص باللون المميز الأزرق
        private void View_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows (group rows, for example), so they get no custom
            // style.
            if (!(sender is GridView view) || e.RowHandle < 0) return;

            DataRow dataRow = view.GetDataRow(e.RowHandle);
            if (dataRow == null) return;

            // A missing RowType column or a null value falls back to Strings.NA. That value
            // matches none of the three types below, so the row keeps the default look.
            string rowType = dataRow.Table.Columns.Contains("RowType") && dataRow["RowType"] != DBNull.Value ? Convert.ToString(dataRow["RowType"]) : Strings.NA;

            // HighPriority in each branch makes this style take precedence over the view's
            // selection and focus appearance. BeginBalance rows are bold blue, Total rows bold
            // navy, and Balance rows bold green. Each call builds a new Font from the current one.
            if (rowType == "BeginBalance")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(235, 245, 255);
                e.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 78, 121);
                e.HighPriority = true;
            }
            else if (rowType == "Total")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(220, 230, 250);
                e.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 0, 150);
                e.HighPriority = true;
            }
            else if (rowType == "Balance")
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(245, 250, 245);
                e.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 97, 0);
                e.HighPriority = true;
            }
        }

        /// <summary>
        /// Checks the inputs, cancels any earlier load, and builds the statement off the UI thread
        /// while the controls are disabled and an overlay covers the grid. The finally block closes
        /// the overlay and re-enables the controls after success, cancellation or error.
        /// </summary>
        private async Task Load_Data()
        {
            // A null EditValue is refused. After LoadCostCenterLookup the lookup holds 0 ('all')
            // until the user changes it.
            if (LkpCostCenters.EditValue == null)
            {
                MessageBox.Show(
                    MelroliaUserMessages.Report_CostCenterRequired,
                    AppStrings.Error_MessageTitle_Validation,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Only the date parts are kept. Equal dates pass, so a one-day statement is allowed,
            // while a To date one day before From is refused.
            dFrom = TxtDateFrom.DateTime.Date;
            dTo = TxtDateTo.DateTime.Date;

            if (dTo < dFrom)
            {
                MessageBox.Show(
                    MelroliaUserMessages.Report_DateToMustBeGreaterOrEqual,
                    AppStrings.Error_MessageTitle_Validation,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Cancels the token of a previous load, if there is one, before a new source is
            // created. The new token is captured in ct for this run.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Disabling the lookup and the date editors keeps _selectedCenterId, dFrom and dTo
            // fixed while the background task reads them.
            SetControlsEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                // The token is checked only before the build starts; passing it to Task.Run also
                // lets an already cancelled token skip the task. Once Build_CostCenterStatement is
                // running, nothing here interrupts it.
                var buildTask = Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    var report = new KashfHisab
                    {
                        DateFrom = dFrom,
                        DateTo = dTo,
                        CurrentCostCenterID = _selectedCenterId
                    };
                    report.Build_CostCenterStatement(false);
                    return report.Dt_CostCenterStatement;
                }, ct);

                // ConfigureAwait(true) resumes on the UI thread, which the grid and field updates
                // below require.
                _dataSource = await buildTask.ConfigureAwait(true);
                // Recorded even when the result is empty, so these values always describe the last
                // completed build.
                _loadedFrom = dFrom;
                _loadedTo = dTo;
                _loadedCenterName = _selectedCenterName;

                // A null or empty table clears the grid. _dataSource keeps that null or empty
                // value, so print and export keep refusing.
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(
                        MelroliaUserMessages.Report_NoMovementsInRange,
                        AppStrings.Error_MessageTitle_Info,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    Gc.DataSource = null;
                    return;
                }

                var view = (GridView)Gc.MainView;
                // Binding inside BeginDataUpdate and EndDataUpdate lets the view refresh once.
                // Best-fit runs after binding so it measures real rows.
                view.BeginDataUpdate();
                Gc.DataSource = _dataSource;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "200", 150); // ✅ Best Fit بعد ربط المصدر لضمان وجود البيانات وأبعاد الغريد
                view.EndDataUpdate();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A cancelled load ends silently in the empty catch above. Any other failure is
                // logged under Reporting and shown as a load error.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "تحميل بيانات كشف حساب مركز التكلفة.",
                    nameof(RptCostCenterStatement),
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MelroliaUserMessages.Report_LoadFailed,
                    AppStrings.Error_MessageTitle_Error,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_overlay);
                }
                _overlay = null;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Toggles the load, print and export buttons and the three input editors together.
        /// BtnExportPdf is checked for null; the other controls are used directly.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            if (BtnExportPdf != null) BtnExportPdf.Enabled = enabled;
            LkpCostCenters.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// This is an async void handler, so the try/catch keeps an exception that escapes
        /// Load_Data from going unobserved. Load_Data already handles cancellation and build errors
        /// itself.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await Load_Data();
            }
            catch (Exception ex)
            {
                Classes.DaqiqUiGuard.Report(ex, MelroliaUserMessages.Ui_LoadFailed, nameof(RptCostCenterStatement));
            }
        }

        /// <summary>
        /// Requires loaded rows, then the print center's EnsureCanExport check, then a format
        /// choice limited to grid formats. A PDF choice goes to ExportToPdfAsync with the chosen
        /// template. Any other format is passed to ExportToExel together with the grid control
        /// itself, so the output follows the grid's current columns.
        /// </summary>
        private async void BtnExport_Click(object sender, EventArgs e)
        {
            try
            {
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(MelroliaUserMessages.Report_LoadFirstThenExport, AppStrings.Error_MessageTitle_Validation, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!MelroliaPrintCenterService.EnsureCanExport(this))
                    return;

                var choice = RalveDor.AppForms.WpfNative.MelroliaPrintChoiceDialog.AskExport(
                    this,
                    RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
                    null,
                    this.Text,
                    new RalveDor.AppForms.WpfNative.MelroliaExportOptions {
                        Formats = RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid
                    });
                if (choice.IsCancelled)
                    return;

                if (choice.Format == RalveDor.AppForms.WpfNative.DaqiqExportFormat.Pdf)
                {
                    var pdfTemplate = choice.TemplateAs<CostCenterStatementPrintExportService.CostCenterPdfTemplate>();
                    await ExportToPdfAsync(pdfTemplate);
                    return;
                }

                ClsMain.Instance.ExportToExel(this.Text, Gc, this, null, null, null, null, null, null, null, null, null,
                    choice.Format, null, null, RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
                    RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "تصدير بيانات كشف حساب مركز التكلفة.",
                    nameof(RptCostCenterStatement),
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MelroliaUserMessages.Report_ExportFailed,
                    AppStrings.Button_ExportExcel,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for a file path, then builds and writes the PDF on a background task with the grid
        /// overlay shown. The suggested file name uses the current lookup name and the To editor's
        /// date, and it falls back to the 'all centers' label when the name is blank. The report
        /// body uses the snapshot from the last load.
        /// </summary>
        private async Task ExportToPdfAsync(CostCenterStatementPrintExportService.CostCenterPdfTemplate template)
        {
            IOverlaySplashScreenHandle overlay = null;
            try
            {
                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = AppStrings.Print_PdfFileDialogFilter;
                    saveDialog.Title = AppStrings.Print_SaveAsPdfTitle;
                    var templateLabel = template == CostCenterStatementPrintExportService.CostCenterPdfTemplate.Official
                        ? AppStrings.Print_TitleSuffix_Official
                        : AppStrings.Print_TitleSuffix_Analytical;
                    var fileNamePart = string.IsNullOrWhiteSpace(_selectedCenterName)
                        ? AppStrings.Report_CostCenterStatement_AllCentersLabel
                        : _selectedCenterName;
                    saveDialog.FileName = string.Format(AppStrings.CostCenterStatement_PdfFileNameMask, fileNamePart, templateLabel, TxtDateTo.DateTime);

                    // Cancelling the dialog returns before the overlay is shown, so the finally
                    // block has nothing to close.
                    if (saveDialog.ShowDialog() != DialogResult.OK) return;

                    overlay = SplashScreenManager.ShowOverlayForm(Gc);
                    // Awaited inside the using block, so the dialog has not been disposed yet when
                    // the worker reads its FileName.
                    await Task.Run(() =>
                    {
                        // A blank loaded name is replaced by 'الكل'. The report is disposed as
                        // soon as ExportToPdf returns.
                        using (var report = _printService.CreateReport(
                            _dataSource,
                            string.IsNullOrWhiteSpace(_loadedCenterName) ? "الكل" : _loadedCenterName,
                            _loadedFrom,
                            _loadedTo,
                            template))
                        {
                            // Output guards are applied before ExportToPdf writes the file.
                            MelroliaPrintCenterService.ApplyOutputGuards(report, AppStrings.Print_GeneratedBySystemBrand);
                            report.ExportToPdf(saveDialog.FileName);
                        }
                    });
                    MessageBox.Show(AppStrings.Report_PdfSavedToPathPrefix + saveDialog.FileName, AppStrings.Button_ExportPdf, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "تصدير كشف حساب مركز التكلفة إلى PDF.",
                    nameof(RptCostCenterStatement),
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaUserMessages.Report_PdfExportFailed, AppStrings.Button_ExportPdf, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (overlay != null) SplashScreenManager.CloseOverlayForm(overlay);
            }
        }

        /// <summary>
        /// Builds a preview synchronously from the loaded snapshot. A None template from
        /// AskPrintTemplate means nothing was chosen, so the method stops. The report is disposed
        /// when Preview returns. Errors are logged under Printing rather than Reporting.
        /// </summary>
        private void btnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(MelroliaUserMessages.Report_LoadFirstThenExport, AppStrings.Error_MessageTitle_Validation, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var template = AskPrintTemplate();
                if (template == CostCenterStatementPrintExportService.CostCenterPdfTemplate.None)
                    return;

                using (var report = _printService.CreateReport(
                    _dataSource,
                    string.IsNullOrWhiteSpace(_loadedCenterName) ? "الكل" : _loadedCenterName,
                    _loadedFrom,
                    _loadedTo,
                    template))
                {
                    MelroliaReportLaunch.Preview(report, AppStrings.Print_GeneratedBySystemBrand);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    "تجهيز الطباعة لكشف حساب مركز التكلفة.",
                    nameof(RptCostCenterStatement),
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MelroliaUserMessages.Report_PrintPreparationFailed,
                    AppStrings.Button_Print,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the same checks as print, then the shared PDF path. It is reachable only if the
        /// layout item hidden in the constructor is shown again.
        /// </summary>
        private async void BtnExportPdf_Click(object sender, EventArgs e)
        {
            try
            {
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(MelroliaUserMessages.Report_LoadFirstThenExport, AppStrings.Error_MessageTitle_Validation, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var template = AskPrintTemplate();
                if (template == CostCenterStatementPrintExportService.CostCenterPdfTemplate.None)
                    return;

                await ExportToPdfAsync(template);
            }
            catch (Exception ex)
            {
                Classes.DaqiqUiGuard.Report(ex, MelroliaUserMessages.Ui_LoadFailed, nameof(RptCostCenterStatement));
            }
        }

        /// <summary>
        /// Shows the template picker with Analytical as the default argument. Both callers stop
        /// when it returns CostCenterPdfTemplate.None.
        /// </summary>
        private CostCenterStatementPrintExportService.CostCenterPdfTemplate AskPrintTemplate()
        {
            return RalveDor.AppForms.WpfNative.MelroliaPrintChoiceDialog.AskTemplate(
                this,
                CostCenterStatementPrintExportService.CostCenterPdfTemplate.Analytical);
        }

        #endregion

        #region Disposal

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels a pending load before the form closes. A build that is already running is
            // not interrupted, because the token is checked only at its start.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container only on an explicit Dispose, not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Designer

        /// <summary>
        /// Designer layout: a card group holds the two date editors, the lookup and four buttons,
        /// and the report label and the grid sit below it. BtnLoad is the form's AcceptButton, so
        /// Enter starts a load, and the form is right-to-left.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExportPdf = new SimpleButton();
            this.LblReportInfo = new LabelControl();
            this.BtnExport = new SimpleButton();
            this.BtnPrint = new SimpleButton();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new GridView();
            this.TxtDateFrom = new DateEdit();
            this.TxtDateTo = new DateEdit();
            this.BtnLoad = new SimpleButton();
            this.LkpCostCenters = new GridLookUpEdit();
            this.gridView1 = new GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)(this.Gc)).BeginInit();
            ((ISupportInitialize)(this.Gv)).BeginInit();
            ((ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
            ((ISupportInitialize)(this.gridView1)).BeginInit();
            ((ISupportInitialize)(this.Root)).BeginInit();
            ((ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem7)).BeginInit();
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
            this.layoutControl1.Controls.Add(this.LkpCostCenters);
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Location = new Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new Size(1240, 760);
            this.layoutControl1.TabIndex = 0;
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new Point(22, 87);
            this.BtnExportPdf.Name = "BtnExportPdf";
            this.BtnExportPdf.Size = new Size(289, 30);
            this.BtnExportPdf.StyleController = this.layoutControl1;
            this.BtnExportPdf.TabIndex = 9;
            this.BtnExportPdf.Text = AppStrings.Button_ExportPdf;
            this.BtnExportPdf.Click += new EventHandler(this.BtnExportPdf_Click);
            // 
            // LblReportInfo
            // 
            this.LblReportInfo.Appearance.Font = new Font("Tahoma", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.LblReportInfo.Appearance.ForeColor = Color.FromArgb(0, 0, 150);
            this.LblReportInfo.Appearance.Options.UseFont = true;
            this.LblReportInfo.Appearance.Options.UseForeColor = true;
            this.LblReportInfo.AutoSizeMode = LabelAutoSizeMode.None;
            this.LblReportInfo.Location = new Point(8, 141);
            this.LblReportInfo.Name = "LblReportInfo";
            this.LblReportInfo.Size = new Size(1224, 30);
            this.LblReportInfo.StyleController = this.layoutControl1;
            this.LblReportInfo.TabIndex = 8;
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new Point(317, 87);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new Size(293, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 6;
            this.BtnExport.Text = AppStrings.Button_ExportExcel;
            this.BtnExport.Click += new EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new Point(616, 87);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new Size(297, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 5;
            this.BtnPrint.Text = AppStrings.Button_Print;
            this.BtnPrint.Click += new EventHandler(this.btnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new Point(18, 178);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new Size(1204, 572);
            this.Gc.TabIndex = 8;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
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
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new Point(317, 43);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            this.TxtDateFrom.Size = new Size(242, 38);
            this.TxtDateFrom.StyleController = this.layoutControl1;
            this.TxtDateFrom.TabIndex = 2;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new Point(22, 43);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            this.TxtDateTo.Size = new Size(235, 38);
            this.TxtDateTo.StyleController = this.layoutControl1;
            this.TxtDateTo.TabIndex = 3;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new Font("Tahoma", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new Point(919, 87);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new Size(299, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 4;
            this.BtnLoad.Text = "عرض";
            this.BtnLoad.Click += new EventHandler(this.BtnLoad_Click);
            // 
            // LkpCostCenters
            // 
            this.LkpCostCenters.Location = new Point(618, 43);
            this.LkpCostCenters.Name = "LkpCostCenters";
            this.LkpCostCenters.Properties.Appearance.Font = new Font("Tahoma", 9F);
            this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenters.Properties.Buttons.AddRange(new EditorButton[] {
            new EditorButton(ButtonPredefines.Combo)});
            this.LkpCostCenters.Properties.NullText = "اختر مركز التكلفة";
            this.LkpCostCenters.Properties.PopupSizeable = false;
            this.LkpCostCenters.Properties.PopupView = this.gridView1;
            this.LkpCostCenters.Size = new Size(491, 38);
            this.LkpCostCenters.StyleController = this.layoutControl1;
            this.LkpCostCenters.TabIndex = 7;
            this.LkpCostCenters.EditValueChanged += new EventHandler(this.LkpCostCenters_EditValueChanged);
            // 
            // gridView1
            // 
            this.gridView1.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem9,
            this.layoutControlItem7});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new Size(1240, 760);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.GroupStyle = GroupStyle.Card;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem2,
            this.layoutControlItem1,
            this.layoutControlItem5,
            this.layoutControlItem4,
            this.layoutControlItem8,
            this.layoutControlItem6,
            this.layoutControlItem11});
            this.layoutControlGroup1.Location = new Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new Size(1234, 133);
            this.layoutControlGroup1.Text = "كشف حساب مركز التكلفة";
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.TxtDateTo;
            this.layoutControlItem2.Location = new Point(0, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new Size(295, 44);
            this.layoutControlItem2.Text = "إلى تاريخ";
            this.layoutControlItem2.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem1.Control = this.TxtDateFrom;
            this.layoutControlItem1.Location = new Point(295, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new Size(301, 44);
            this.layoutControlItem1.Text = "من تاريخ";
            this.layoutControlItem1.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem1.TextToControlDistance = 5;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.AppearanceItemCaption.Font = new Font("Tahoma", 9F);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.Control = this.LkpCostCenters;
            this.layoutControlItem5.Location = new Point(596, 0);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Size = new Size(606, 44);
            this.layoutControlItem5.Text = "مركز التكلفة";
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.BtnExport;
            this.layoutControlItem4.Location = new Point(295, 44);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new Size(299, 36);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new Point(594, 44);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new Size(303, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new Point(897, 44);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new Size(305, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.BtnExportPdf;
            this.layoutControlItem11.Location = new Point(0, 44);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Size = new Size(295, 36);
            this.layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.LblReportInfo;
            this.layoutControlItem9.Location = new Point(0, 133);
            this.layoutControlItem9.MaxSize = new Size(0, 35);
            this.layoutControlItem9.MinSize = new Size(38, 35);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Padding = new DevExpress.XtraLayout.Utils.Padding(5, 5, 5, 0);
            this.layoutControlItem9.Size = new Size(1234, 35);
            this.layoutControlItem9.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new Point(0, 168);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 7, 7);
            this.layoutControlItem7.Size = new Size(1234, 586);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptCostCenterStatement
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1240, 760);
            this.Controls.Add(this.layoutControl1);
            this.Name = nameof(RptCostCenterStatement);
            this.RightToLeft = RightToLeft.Yes;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "كشف حساب مركز التكلفة";
            this.Load += new EventHandler(this.RptCostCenterStatement_Load);
            ((ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)(this.Gc)).EndInit();
            ((ISupportInitialize)(this.Gv)).EndInit();
            ((ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
            ((ISupportInitialize)(this.gridView1)).EndInit();
            ((ISupportInitialize)(this.Root)).EndInit();
            ((ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
