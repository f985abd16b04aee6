/*
 * Loads a revenue and expense summary for a date range, an account level and a cost center, shows
 * it in a read-only DevExpress grid, and prints or exports it. The Load event fills the level
 * combo and the cost-center lookup, and the lookup's change handler keeps _selectedCenterId
 * current. LoadReportAsync copies those inputs on the UI thread, builds the table on a background
 * task, binds it to Gc and only then records which center was loaded. Printing and export read the
 * bound DataTable together with BuildContext and BuildColumns, so their header reflects the last
 * successful load rather than the current selection.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppReports.Accounts
{
    public class RptRevenueExpenseSummary : XtraForm
    {
        /// <summary>
        /// Replaced on each load; cancelling the previous source stops an earlier load that has not
        /// yet started its build, because the token is checked only when the background work
        /// begins.
        /// </summary>
        private CancellationTokenSource _cts;
        private DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Dates of the latest load attempt, already truncated to midnight; default(DateTime) means
        /// no load has run, and BuildContext then falls back to the editors.
        /// </summary>
        private DateTime dFrom;
        private DateTime dTo;
        /// <summary>
        /// Mirrors the lookup's current value, with 0 meaning every cost center; it is read only
        /// when a load starts.
        /// </summary>
        private int _selectedCenterId;
        /// <summary>
        /// Set together with _loadedCenterText only after rows are bound, so a failed or cancelled
        /// load leaves the previous values for the print subtitle.
        /// </summary>
        private int _loadedCenterId;
        private string _loadedCenterText;
        private IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraGrid.GridControl Gc;
        private GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private SimpleButton BtnPrint;
        private PanelControl PnlTop;
        private DevExpress.XtraLayout.LayoutControl layoutControl2;
        private SimpleButton BtnLoad;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DateEdit TxtDateFrom;
        private DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private ComboBoxEdit CmbGroup;
        private SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private GridLookUpEdit LkpCostCenter;
        private GridView gridView11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private SimpleButton BtnExportPdf;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private readonly StandardGridPrintExportService _printExport = new StandardGridPrintExportService();
        /// <summary>
        /// Supplies the lookup table through Data_Get_Lkp and Dt_Get_Lkp in the Load handler.
        /// </summary>
        private RalveDor.Models.CostCenter xCostCenter = new RalveDor.Models.CostCenter();

        public RptRevenueExpenseSummary()
        {
            InitializeComponent();
            // Hides the layout item holding BtnExportPdf, so PDF output is reached through the
            // export dialog's PDF choice.
            layoutControlItem11.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            this.Text = "قائمة الإيرادات والمصروفات (ملخص)";
            this.StartPosition = FormStartPosition.CenterScreen;
            // Seeds both date editors before the grid is set up; LoadReportAsync reads these
            // values when the user loads.
            RalveDor.AppReports.Common.DaqiqReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            // Must follow InitializeComponent because it configures Gc.MainView, which the
            // designer code creates.
            InitializeGrid();
        }

        /// <summary>
        /// Maps the combo's display text to the level code passed to the builder: "حساب رئيس" gives
        /// "H", "فرعي (2)" gives "L2", "تفصيلي" gives "D". Any other text, including null and the
        /// "فرعي" item that the Load handler selects by default, gives "ALL".
        /// </summary>
        private string GetSelectedGroup()
        {
            string v = CmbGroup.EditValue?.ToString();
            if (v == "حساب رئيس") return "H";
            if (v == "فرعي (2)") return "L2";
            if (v == "تفصيلي") return "D";
            return "ALL";
        }

        private void InitializeGrid()
        {
            var v = Gc.MainView as GridView;
            if (v == null) return;

            v.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            v.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            v.OptionsView.ShowGroupPanel = false;
            v.OptionsView.ColumnAutoWidth = false;
            v.OptionsBehavior.ReadOnly = true;
            v.ColumnPanelRowHeight = 32;
            // Drops any designer columns so the view holds exactly the columns added below, bound
            // by field name to the builder's table.
            v.Columns.Clear();

            var cIdx = v.Columns.AddVisible("Idx", "#");
            cIdx.UnboundType = UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            // Numbers rows from the list-source index, so the first data row shows 1 and the
            // numbers follow the data table's order, not any sort the user applies.
            v.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == cIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            v.Columns.AddVisible("AccName", "اسم الحساب");
            v.Columns.AddVisible("Debit", "مدين");
            v.Columns.AddVisible("Credit", "دائن");
            v.Columns.AddVisible("NetValue", "الصافي");

            // The null check keeps formatting safe if a column was not added; amounts use the
            // shared money format and right alignment.
            foreach (var col in new[] { "Debit", "Credit", "NetValue" })
            {
                if (v.Columns[col] != null)
                {
                    v.Columns[col].DisplayFormat.FormatType = FormatType.Numeric;
                    v.Columns[col].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
                    v.Columns[col].AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }
            }

            // Highlights total rows: a row whose GroupType equals the localized total label turns
            // bold on light grey. Negative handles are skipped, and the column test tolerates
            // tables without GroupType. HighPriority lets this appearance win over the view's
            // focus and selection styling.
            v.RowStyle += (s, e) =>
            {
                if (e.RowHandle < 0) return;
                DataRow row = (s as GridView)?.GetDataRow(e.RowHandle);
                if (row == null) return;
                string grpTyp = row.Table.Columns.Contains("GroupType") ? Convert.ToString(row["GroupType"]) : null;
                if (grpTyp == Localization2.UiStrings.TotalField())
                {
                    e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                    e.Appearance.BackColor = Color.FromArgb(245, 245, 245);
                    e.HighPriority = true;
                }
            };

            RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(v, "GridViewBestFit", 100);
        }

        /// <summary>
        /// Toggles only the load inputs and print; BtnExport, BtnExportPdf and LkpCostCenter stay
        /// enabled. Changing the lookup during a load does not affect it, since the center was
        /// already copied.
        /// </summary>
        private void GuiEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
            CmbGroup.Enabled = enabled;
        }

        private async Task LoadReportAsync()
        {
            dFrom = TxtDateFrom.DateTime.Date;
            dTo = TxtDateTo.DateTime.Date;

            // Equal dates are allowed, giving a one-day range; a reversed range warns and leaves
            // the grid as it was.
            if (dTo < dFrom)
            {
                MessageBox.Show("تاريخ النهاية أقل من تاريخ البداية.", "تحذير",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cancel the previous request before replacing its source, so the old token stays
            // signalled.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;

            GuiEnabled(false);
            // Covers the grid with a busy overlay; the finally block closes it on every path.
            _overlay = DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(Gc);
            // Level, center id and center text are read here on the UI thread because the
            // background lambda must not touch controls.
            string g = GetSelectedGroup();
            int centerId = _selectedCenterId;
            string centerText = LkpCostCenter.Text;
            try
            {
                // A new KashfHisab per load means no builder state is shared between loads; the
                // returned Dt_RevExp becomes the grid's source.
                var rows = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    RalveDor.Classes.KashfHisab k = new RalveDor.Classes.KashfHisab();
                    k.DateFrom = dFrom;
                    k.DateTo = dTo;
                    k.CurrentCostCenterID = centerId;
                    k.Build_RevenueExpenseSummary(g);
                    return k.Dt_RevExp;
                }, ct);

                var gv = (GridView)Gc.MainView;
                // Wrapping rebinding and best-fit in Begin/EndDataUpdate keeps the view from
                // redrawing between those steps.
                gv.BeginDataUpdate();
                Gc.DataSource = rows;
                _loadedCenterId = centerId;
                _loadedCenterText = centerText;
                RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(gv, "GridViewBestFit", 100);
                gv.EndDataUpdate();

                // Checked after binding, so an empty result still clears old rows from the grid
                // before the notice appears.
                if (rows == null || rows.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات للفترة المحددة.", "معلومة",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Logs under the report code FRM_REPORT17 before showing a generic message, so the
                // exception detail stays out of the dialog.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "AccRptRevenueExpenseSummary.HienThiAsync", "FRM_REPORT17", null, "RPT_ERROR", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تحميل البيانات. يرجى المحاولة مرة أخرى.", "خطأ",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null)
                    DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                GuiEnabled(true);
            }
        }

        private async void BtnLoad_Click(object sender, EventArgs e) => await LoadReportAsync();

        /// <summary>
        /// Previews the currently bound table with the same header and column layout used for PDF
        /// export; nothing is reloaded.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                DataTable dt = GetCurrentData();
                _printExport.ShowPrintPreview(
                    owner: this,
                    context: BuildContext(),
                    source: dt,
                    columns: BuildColumns(),
                    forcedTemplate: null);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "AccRptRevenueExpenseSummary.BtnPrint_Click", "FRM_REPORT17", null, "RPT_ERROR", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(
                    "حدث خطأ أثناء الطباعة.",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void BtnExit_Click(object sender, EventArgs e) => Close();

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Export stops here unless the print-center check passes; the check receives this form
            // as owner.
            if (!RalveDor.Models.MelroliaPrintCenterService.EnsureCanExport(this, null))
                return;

            DaqiqPrintChoiceResult choice = DaqiqPrintChoiceDialog.AskExport(
                this,
                DaqiqPrintTemplate.Analytical,
                null,
                this.Text,
                new DaqiqExportOptions { Formats = DaqiqExportFormats.Grid });
            if (choice.IsCancelled)
                return;

            // A PDF choice goes through the same path as the PDF button but forces the template
            // picked in the dialog; every other format exports the grid control itself.
            if (choice.Format == DaqiqExportFormat.Pdf)
            {
                ExportPdfInternal(choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
                return;
            }

            RalveDor.Classes.ClsMain.Instance.ExportToExel(
                this.Text, Gc, this,
                null, null, null, null, null, null, null, null, null,
                choice.Format,
                null, null,
                DaqiqPrintTemplate.Analytical,
                DaqiqExportFormats.Grid,
                null);
        }

        /// <summary>
        /// Runs once when the form loads: it fills the level items, selects index 2 ("فرعي") and
        /// builds the cost-center list.
        /// </summary>
        private void RptRevenueExpenseSummary_Load(object sender, EventArgs e)
        {
            CmbGroup.Properties.Items.Clear();
            CmbGroup.Properties.Items.AddRange(new object[] { "حساب رئيس", "فرعي (2)", "فرعي", "تفصيلي" });
            CmbGroup.SelectedIndex = 2;

            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // Adds a synthetic "all" row with ID 0 at the top unless the table already has
                // one, so 0 always has a display text in the lookup.
                if (!xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r => Convert.ToInt32(r["ID"]) == 0))
                {
                    DataRow row = xCostCenter.Dt_Get_Lkp.NewRow();
                    row["ID"] = 0;
                    row["CC_Name"] = "الكل";
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains("CC_Code")) row["CC_Code"] = DBNull.Value;
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(row, 0);
                }
            }

            // SetupLookupEdit clears EditValue, so the default of 0 is set afterwards; the handler
            // is attached only after that, and _selectedCenterId therefore keeps its initial 0.
            SetupLookupEdit(LkpCostCenter, xCostCenter.Dt_Get_Lkp, "CC_Name", "ID");
            LkpCostCenter.EditValue = 0;
            LkpCostCenter.EditValueChanged += LkpCostCenter_EditValueChanged;
        }

        /// <summary>
        /// Null or non-integer values fall back to 0, which the load treats as every cost center.
        /// </summary>
        private void LkpCostCenter_EditValueChanged(object sender, EventArgs e)
        {
            _selectedCenterId = 0;
            if (LkpCostCenter.EditValue != null && int.TryParse(LkpCostCenter.EditValue.ToString(), out int v))
                _selectedCenterId = v;
        }

        /// <summary>
        /// Binds a table to a grid lookup, generates popup columns from it, and hides the value
        /// column when it differs from the display column. It ends by clearing EditValue, so
        /// callers set their own initial value.
        /// </summary>
        private void SetupLookupEdit(GridLookUpEdit lkp, DataTable dt, string displayMember, string valueMember)
        {
            lkp.Properties.DataSource = dt;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.PopulateViewColumns();
            GridView v = lkp.Properties.View;
            if (v != null)
            {
                if (displayMember != valueMember && v.Columns[valueMember] != null)
                    v.Columns[valueMember].Visible = false;
                v.OptionsView.ShowColumnHeaders = false;
                v.OptionsView.ShowIndicator = false;
                v.OptionsView.ShowFooter = false;
            }
            lkp.EditValue = null;
        }

        /// <summary>
        /// Returns null when nothing has been loaded yet or the source is not a DataTable.
        /// </summary>
        private DataTable GetCurrentData()
        {
            return Gc?.DataSource as DataTable;
        }

        /// <summary>
        /// Builds the print and PDF header. The subtitle names the cost center only when the last
        /// successful load used a positive id with non-blank text; for example, id 5 with text "A"
        /// gives "مركز الكلفة: A". Id 0 gives the generic all-accounts line.
        /// </summary>
        private StandardGridPrintExportService.ReportContext BuildContext()
        {
            string hesabText = (_loadedCenterId > 0 && !string.IsNullOrWhiteSpace(_loadedCenterText))
                ? "مركز الكلفة: " + _loadedCenterText
                : "يشمل كافة حسابات الأرباح والخسائر";

            return new StandardGridPrintExportService.ReportContext
            {
                Code = "FRM_REPORT17",
                Title = "قائمة الإيرادات والمصروفات (ملخص)",
                SubTitle = hesabText,
                DateFrom = dFrom == default(DateTime) ? TxtDateFrom.DateTime.Date : dFrom,
                DateTo = dTo == default(DateTime) ? TxtDateTo.DateTime.Date : dTo,
                PreferLandscape = false,
                FooterNote = "يعرض هذا التقرير قائمة الإيرادات والمصروفات الإجمالية."
            };
        }

        /// <summary>
        /// Describes the printed columns; the field names must match those added in InitializeGrid
        /// and the builder's table, and amounts use two decimals.
        /// </summary>
        private List<StandardGridPrintExportService.GridColumnDefinition> BuildColumns()
        {
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "Idx",
                    Caption = "#",
                    DataType = StandardGridPrintExportService.ColumnDataType.Integer,
                    WidthWeight = 0.55f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "AccName",
                    Caption = "اسم الحساب",
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 1.5f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "Debit",
                    Caption = "مدين",
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount,
                    WidthWeight = 1.1f,
                    Alignment = DevExpress.Utils.HorzAlignment.Far,
                    FormatString = "n2"
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "Credit",
                    Caption = "دائن",
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount,
                    WidthWeight = 1.1f,
                    Alignment = DevExpress.Utils.HorzAlignment.Far,
                    FormatString = "n2"
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = "NetValue",
                    Caption = "الصافي",
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount,
                    WidthWeight = 1.15f,
                    Alignment = DevExpress.Utils.HorzAlignment.Far,
                    FormatString = "n2"
                }
            };
        }

        private void BtnExportPdf_Click(object sender, EventArgs e)
        {
            // Passes no forced template, unlike the export dialog path, which forces the user's
            // choice.
            ExportPdfInternal(template: null);
        }

        /// <summary>
        /// Shared by the PDF button and the PDF choice in BtnExport_Click; both log under the
        /// BtnExportPdf_Click tag.
        /// </summary>
        private void ExportPdfInternal(StandardGridPrintExportService.ReportTemplate? template)
        {
            try
            {
                DataTable dt = GetCurrentData();
                _printExport.ExportToPdfWithDialog(
                    owner: this,
                    context: BuildContext(),
                    source: dt,
                    columns: BuildColumns(),
                    forcedTemplate: template);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "AccRptRevenueExpenseSummary.BtnExportPdf_Click", "FRM_REPORT17", null, "RPT_ERROR", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MessageBox.Show(
                    "حدث خطأ أثناء إصدار ملف PDF.",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Requests cancellation of any load that has not started its build, before the base
            // class raises the closing event.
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
        /// Designer layout: an options panel holding dates, level, cost center and action buttons
        /// sits above the result grid. It wires the button and Load handlers, makes BtnLoad the
        /// Enter-key button, and sets the form name to FRM_REPORT17, the code used in logging and
        /// the print context.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.PnlTop = new PanelControl();
            this.layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExport = new SimpleButton();
            this.BtnLoad = new SimpleButton();
            this.BtnPrint = new SimpleButton();
            this.TxtDateFrom = new DateEdit();
            this.TxtDateTo = new DateEdit();
            this.CmbGroup = new ComboBoxEdit();
            this.LkpCostCenter = new GridLookUpEdit();
            this.gridView11 = new GridView();
            this.BtnExportPdf = new SimpleButton();
            this.layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)(this.PnlTop)).BeginInit();
            this.PnlTop.SuspendLayout();
            ((ISupportInitialize)(this.layoutControl2)).BeginInit();
            this.layoutControl2.SuspendLayout();
            ((ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(this.CmbGroup.Properties)).BeginInit();
            ((ISupportInitialize)(this.LkpCostCenter.Properties)).BeginInit();
            ((ISupportInitialize)(this.gridView11)).BeginInit();
            ((ISupportInitialize)(this.layoutControlGroup2)).BeginInit();
            ((ISupportInitialize)(this.layoutControlGroup3)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((ISupportInitialize)(this.Gc)).BeginInit();
            ((ISupportInitialize)(this.Gv)).BeginInit();
            ((ISupportInitialize)(this.Root)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem15)).BeginInit();
            ((ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.PnlTop);
            this.layoutControl1.Controls.Add(this.Gc);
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
            // PnlTop
            // 
            this.PnlTop.Controls.Add(this.layoutControl2);
            this.PnlTop.Location = new Point(6, 6);
            this.PnlTop.Name = "PnlTop";
            this.PnlTop.Size = new Size(991, 138);
            this.PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            this.layoutControl2.Controls.Add(this.BtnExport);
            this.layoutControl2.Controls.Add(this.BtnLoad);
            this.layoutControl2.Controls.Add(this.BtnPrint);
            this.layoutControl2.Controls.Add(this.TxtDateFrom);
            this.layoutControl2.Controls.Add(this.TxtDateTo);
            this.layoutControl2.Controls.Add(this.CmbGroup);
            this.layoutControl2.Controls.Add(this.LkpCostCenter);
            this.layoutControl2.Controls.Add(this.BtnExportPdf);
            this.layoutControl2.Dock = DockStyle.Fill;
            this.layoutControl2.Location = new Point(2, 2);
            this.layoutControl2.Name = "layoutControl2";
            this.layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl2.Root = this.layoutControlGroup2;
            this.layoutControl2.Size = new Size(987, 134);
            this.layoutControl2.TabIndex = 0;
            this.layoutControl2.Text = "layoutControl2";
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new Point(271, 85);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new Size(223, 30);
            this.BtnExport.StyleController = this.layoutControl2;
            this.BtnExport.TabIndex = 21;
            this.BtnExport.Text = "تصدير";
            this.BtnExport.Click += new EventHandler(this.BtnExport_Click);
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new Point(719, 85);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new Size(249, 30);
            this.BtnLoad.StyleController = this.layoutControl2;
            this.BtnLoad.TabIndex = 7;
            this.BtnLoad.Text = "عرض";
            this.BtnLoad.Click += new EventHandler(this.BtnLoad_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new Point(500, 85);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new Size(213, 30);
            this.BtnPrint.StyleController = this.layoutControl2;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = "طباعة";
            this.BtnPrint.Click += new EventHandler(this.BtnPrint_Click);
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new Point(271, 41);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateFrom.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            this.TxtDateFrom.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateFrom.Properties.EditFormat.FormatType = FormatType.DateTime;
            this.TxtDateFrom.Properties.MaskSettings.Set("mask", Localization2.UiStrings.EmptyValueText());
            this.TxtDateFrom.Size = new Size(177, 38);
            this.TxtDateFrom.StyleController = this.layoutControl2;
            this.TxtDateFrom.TabIndex = 2;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new Point(19, 41);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateTo.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            this.TxtDateTo.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateTo.Properties.EditFormat.FormatType = FormatType.DateTime;
            this.TxtDateTo.Properties.MaskSettings.Set("mask", Localization2.UiStrings.EmptyValueText());
            this.TxtDateTo.Size = new Size(199, 38);
            this.TxtDateTo.StyleController = this.layoutControl2;
            this.TxtDateTo.TabIndex = 2;
            // 
            // CmbGroup
            // 
            this.CmbGroup.EditValue = Localization2.UiStrings.EmptyValueText();
            this.CmbGroup.Location = new Point(796, 40);
            this.CmbGroup.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.CmbGroup.Name = "CmbGroup";
            this.CmbGroup.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.CmbGroup.Properties.Appearance.Options.UseFont = true;
            this.CmbGroup.Properties.Appearance.Options.UseTextOptions = true;
            this.CmbGroup.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            this.CmbGroup.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            this.CmbGroup.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CmbGroup.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Buffered;
            this.CmbGroup.Properties.PopupSizeable = true;
            this.CmbGroup.Size = new Size(129, 38);
            this.CmbGroup.StyleController = this.layoutControl2;
            this.CmbGroup.TabIndex = 7;
            // 
            // LkpCostCenter
            // 
            this.LkpCostCenter.Location = new Point(500, 41);
            this.LkpCostCenter.Name = "LkpCostCenter";
            this.LkpCostCenter.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpCostCenter.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenter.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCostCenter.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpCostCenter.Properties.PopupSizeable = false;
            this.LkpCostCenter.Properties.PopupView = this.gridView11;
            this.LkpCostCenter.Size = new Size(212, 38);
            this.LkpCostCenter.StyleController = this.layoutControl2;
            this.LkpCostCenter.TabIndex = 7;
            // 
            // gridView11
            // 
            this.gridView11.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            this.gridView11.Name = "gridView11";
            this.gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new Point(19, 85);
            this.BtnExportPdf.Name = "BtnExportPdf";
            this.BtnExportPdf.Size = new Size(246, 30);
            this.BtnExportPdf.StyleController = this.layoutControl2;
            this.BtnExportPdf.TabIndex = 7;
            this.BtnExportPdf.Text = "PDF";
            this.BtnExportPdf.Click += new EventHandler(this.BtnExportPdf_Click);
            // 
            // layoutControlGroup2
            // 
            this.layoutControlGroup2.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.layoutControlGroup2.GroupBordersVisible = false;
            this.layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.layoutControlGroup3});
            this.layoutControlGroup2.Name = "Root";
            this.layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup2.Size = new Size(987, 134);
            this.layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            this.layoutControlGroup3.AppearanceGroup.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup3.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup3.GroupStyle = GroupStyle.Title;
            this.layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.layoutControlItem1,
                this.layoutControlItem2,
                this.layoutControlItem8,
                this.layoutControlItem10,
                this.layoutControlItem12,
                this.layoutControlItem13,
                this.layoutControlItem9,
                this.layoutControlItem11});
            this.layoutControlGroup3.Location = new Point(0, 0);
            this.layoutControlGroup3.Name = "layoutControlGroup3";
            this.layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup3.Size = new Size(975, 122);
            this.layoutControlGroup3.Text = "خيارات التقرير";
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.BtnPrint;
            this.layoutControlItem1.Location = new Point(481, 44);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new Size(219, 36);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.BtnExport;
            this.layoutControlItem2.Location = new Point(252, 44);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new Size(229, 36);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.TxtDateFrom;
            this.layoutControlItem8.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem8.CustomizationFormText = "من تاريخ";
            this.layoutControlItem8.Location = new Point(252, 0);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new Size(229, 44);
            this.layoutControlItem8.Text = "من تاريخ";
            this.layoutControlItem8.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem8.TextToControlDistance = 5;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.CmbGroup;
            this.layoutControlItem10.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem10.CustomizationFormText = "نوع الحساب";
            this.layoutControlItem10.Location = new Point(778, 0);
            this.layoutControlItem10.Name = "layoutControlItem10";
            this.layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.layoutControlItem10.Size = new Size(177, 44);
            this.layoutControlItem10.Text = "المستوى";
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.Control = this.BtnLoad;
            this.layoutControlItem12.Location = new Point(700, 44);
            this.layoutControlItem12.Name = "layoutControlItem12";
            this.layoutControlItem12.Size = new Size(255, 36);
            this.layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.Control = this.LkpCostCenter;
            this.layoutControlItem13.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem13.CustomizationFormText = "مركز الكلفة";
            this.layoutControlItem13.Location = new Point(481, 0);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new Size(297, 44);
            this.layoutControlItem13.Text = "مركز الكلفة";
            this.layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem13.TextToControlDistance = 16;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.TxtDateTo;
            this.layoutControlItem9.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem9.CustomizationFormText = "من تاريخ";
            this.layoutControlItem9.Location = new Point(0, 0);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new Size(252, 44);
            this.layoutControlItem9.Text = "إلى تاريخ";
            this.layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem9.TextToControlDistance = 5;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.BtnExportPdf;
            this.layoutControlItem11.ControlAlignment = ContentAlignment.TopRight;
            this.layoutControlItem11.CustomizationFormText = "layoutControlItem11";
            this.layoutControlItem11.Location = new Point(0, 44);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Size = new Size(252, 36);
            this.layoutControlItem11.TextVisible = false;
            // 
            // Gc
            // 
            this.Gc.Location = new Point(18, 162);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new Size(967, 573);
            this.Gc.TabIndex = 2;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.layoutControlItem15,
                this.layoutControlItem7});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new Size(1003, 753);
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.Control = this.PnlTop;
            this.layoutControlItem15.Location = new Point(0, 0);
            this.layoutControlItem15.Name = "layoutControlItem15";
            this.layoutControlItem15.Size = new Size(997, 144);
            this.layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new Point(0, 144);
            this.layoutControlItem7.Name = "layoutControlItem12";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new Size(997, 603);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptRevenueExpenseSummary
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "FRM_REPORT17";
            this.RightToLeft = RightToLeft.Yes;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "قائمة الإيرادات والمصروفات";
            this.Load += new EventHandler(this.RptRevenueExpenseSummary_Load);
            ((ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)(this.PnlTop)).EndInit();
            this.PnlTop.ResumeLayout(false);
            ((ISupportInitialize)(this.layoutControl2)).EndInit();
            this.layoutControl2.ResumeLayout(false);
            ((ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((ISupportInitialize)(this.CmbGroup.Properties)).EndInit();
            ((ISupportInitialize)(this.LkpCostCenter.Properties)).EndInit();
            ((ISupportInitialize)(this.gridView11)).EndInit();
            ((ISupportInitialize)(this.layoutControlGroup2)).EndInit();
            ((ISupportInitialize)(this.layoutControlGroup3)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((ISupportInitialize)(this.Gc)).EndInit();
            ((ISupportInitialize)(this.Gv)).EndInit();
            ((ISupportInitialize)(this.Root)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
