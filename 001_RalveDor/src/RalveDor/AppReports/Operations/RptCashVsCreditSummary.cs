/*
 * Shows a report form that loads cash, credit and cost figures for a chosen date range and an
 * optional invoice kind into a grid, which can then be printed or exported to PDF. The constructor
 * builds the layout, fills the invoice-kind lookup and builds the grid columns before any data
 * exists. LoadData queries in the background, binds the returned DataTable and calls SetupGrid
 * again, so money formats and permission-based column hiding are worked out again for the loaded
 * data. The _cts and _overlay fields are shared by LoadData, its finally block and OnFormClosing.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Data;
using RalveDor.Classes;
using System.Threading;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.Utils;
using System.Drawing;
using System.Threading.Tasks;
using DevExpress.XtraSplashScreen;
using RalveDor.AppReports.Common;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Data;
using DevExpress.XtraEditors.Controls;
using RalveDor.Permission;
using RalveDor.Models;

namespace RalveDor.AppReports.Operations
{
    public class RptCashVsCreditSummary : XtraForm
    {
        /// <summary>
        /// Token source for the current load; replaced on each LoadData call and cancelled by the
        /// next call or by OnFormClosing.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Loading overlay over the grid; set only while a load runs and cleared in LoadData's
        /// finally block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        public RptCashVsCreditSummary()
        {
            InitializeComponent();
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            BindInvTypeLookup();
            // Runs before any data is bound, so the columns and footers exist even while the grid
            // is empty.
            SetupGrid();
        }

        private void BindInvTypeLookup()
        {
            // The first entry has a null ID and stands for all kinds, so choosing it passes no
            // kind filter to the query.
            var source = new System.Collections.Generic.List<InvoiceKindItem>
            {
                new InvoiceKindItem { ID = null, Name = @"كل الأنواع" }
            };
            foreach (var k in MelroliaInvoiceKinds.SaleScopeKinds)
                source.Add(new InvoiceKindItem { ID = k, Name = MelroliaInvoiceKinds.Name(k) });

            LkpInvType.Properties.DataSource = source;
            LkpInvType.Properties.DisplayMember = "Name";
            LkpInvType.Properties.ValueMember = "ID";
            LkpInvType.Properties.NullText = string.Empty;
            LkpInvType.Properties.AllowNullInput = DefaultBoolean.True;
            LkpInvType.Properties.TextEditStyle = TextEditStyles.Standard;
            LkpInvType.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            var v = LkpInvType.Properties.View;
            if (v != null)
            {
                v.PopulateColumns(source);
                if (v.Columns["ID"] != null) v.Columns["ID"].Visible = false;
                if (v.Columns["Name"] != null) v.Columns["Name"].Caption = @"نوع الفاتورة";
                v.OptionsView.ShowColumnHeaders = true;
                v.OptionsBehavior.Editable = false;
                v.OptionsView.ShowAutoFilterRow = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(v, Localization2.UiStrings.LookupBestFitKey(), 80);
            }
            LkpInvType.KeyDown += LkpInvType_KeyDown;
        }

        /// <summary>
        /// Can run more than once: it clears and rebuilds every column, so calling it after binding
        /// new data reapplies formats, footers and column hiding.
        /// </summary>
        private void SetupGrid()
        {
            // The grid is left unconfigured if its main view is not a GridView.
            if (!(Gc.MainView is GridView view)) return;

            view.BeginUpdate();
            view.Columns.Clear();
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new Font(view.Appearance.HeaderPanel.Font, FontStyle.Bold);
            view.ColumnPanelRowHeight = 36;

            // Row number column with no data field; its value comes from the
            // CustomUnboundColumnData handler.
            var cIdx = view.Columns.AddVisible(@"#", @"#");
            cIdx.UnboundType = UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            view.CustomUnboundColumnData += (s, e) =>
            {
                // Uses the row's index in the data source plus one, so source row 0 shows 1 and
                // source row 4 shows 5; after sorting, the numbers keep source order, not screen
                // order.
                if (e.Column == cIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            view.Columns.AddVisible(@"التاريخ", @"التاريخ").Width = 140;
            view.Columns.AddVisible(@"دورية", @"مجمّع").Width = 110;
            view.Columns.AddVisible(@"إيراد_نقدي", @"Cash").Width = 120;
            view.Columns.AddVisible(@"إيراد_آجل", @"Credit").Width = 120;
            view.Columns.AddVisible(@"تكلفة", @"Cost").Width = 120;

            // Taken from the table bound at call time: none in the constructor call, and the
            // loaded table when LoadData calls this again.
            string moneyFormat = MelroliaMoneyPrint.ColumnFormatFor(Gc?.DataSource as DataTable, "إيراد_نقدي", "إيراد_آجل", "تكلفة");
            void FormatMoneyColumn(string f)
            {
                var col = view.Columns[f];
                if (col == null) return;
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = moneyFormat;
                col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            }
            FormatMoneyColumn("إيراد_نقدي"); FormatMoneyColumn("إيراد_آجل"); FormatMoneyColumn("تكلفة");

            var weekCol = view.Columns["دورية"];
            if (weekCol != null)
            {
                weekCol.Summary.Clear();
                // This footer's display format has no placeholder, so it shows that fixed text in
                // place of the summed value.
                weekCol.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, "دورية", @"التفصيل"));
            }

            void SetTotalSummary(string f, string prefix)
            {
                var c = view.Columns[f];
                if (c == null) return;
                c.Summary.Clear();
                // The same money format is placed between the localized prefix and suffix pieces,
                // so each footer total is formatted like the cells above it.
                c.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, f, prefix + Localization2.UiStrings.SummaryFormatPrefix() + moneyFormat + Localization2.UiStrings.SummaryFormatSuffix()));
            }
            SetTotalSummary("إيراد_نقدي", @"مجموع "); SetTotalSummary("إيراد_آجل", @"مجموع "); SetTotalSummary("تكلفة", @"مجموع ");

            ApplyCostProfitVisibility(view);
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.GridBestFitKey(), 100);
            view.EndUpdate();
        }

        /// <summary>
        /// Hides columns by permission; if the permission lookup throws, the error is logged and
        /// both flags stay false, hiding both columns.
        /// </summary>
        private static void ApplyCostProfitVisibility(GridView view)
        {
            var canCost = false; var canProfit = false;
            try
            {
                var r = PermissionService.For(@"AppReports.Operations.RptCashVsCreditSummary");
                canCost = r?.CanViewCost ?? false;
                canProfit = r?.CanViewProfit ?? false;
            }
            catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, @"RptCashVsCreditSummary/ApplyCostProfitVisibility", @"AppReports.Operations.RptCashVsCreditSummary", null, @"unable to resolve permission for cost/profit columns"); }
            // Example: canCost true and canProfit false keeps the credit column and hides the cost
            // column; both true keeps both.
            Hide(view.Columns["إيراد_آجل"], canCost);
            Hide(view.Columns["تكلفة"], canCost && canProfit);
        }
        private static void Hide(GridColumn col, bool keep)
        {
            // A missing column or a granted permission leaves the column as it is.
            if (col == null || keep) return;
            // Also removed from the customization form, so a user cannot show it again from there.
            col.Visible = false; col.OptionsColumn.ShowInCustomizationForm = false;
        }

        private async Task LoadData()
        {
            // Cancels any earlier load's token before starting a new one.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var d1 = TxtDateFrom.DateTime.Date;
            var d2 = TxtDateTo.DateTime.Date;
            // Only the date parts are compared, so equal days are allowed; for example, from the
            // 10th to the 9th shows a warning and runs no query. This return comes before the
            // controls are disabled, so there is nothing to restore.
            if (d2 < d1)
            {
                MessageBox.Show(@"تاريخ النهاية يجب ألا يكون قبل البداية", @"تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Null when the all-kinds entry is chosen, the lookup is cleared, or the value is not
            // an int; null is passed on as no kind filter.
            int? invType = LkpInvType.EditValue as int?;

            SetUiEnabled(false);
            // No overlay is shown if the grid has no window handle yet.
            if (Gc != null && Gc.IsHandleCreated)
                _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                var svc = new OpsInventoryReports();
                // The token is checked only before the query starts; a query already running is
                // not interrupted, and its result is still applied. A cancelled start raises
                // OperationCanceledException, which is swallowed without a message.
                var dt = await Task.Run(() => { ct.ThrowIfCancellationRequested(); return svc.GetCashVsCreditSummary(d1, d2, invType); }, ct);

                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show(@"لا تتوفر أي بيانات", @"تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Unbinds the grid so rows from an earlier load are not left on screen.
                    Gc.DataSource = null;
                }
                else
                {
                    var view = (GridView)Gc.MainView;
                    view.BeginDataUpdate();
                    Gc.DataSource = dt;
                    // Rebuilds the columns after binding so the money format is derived from this
                    // table.
                    SetupGrid();
                    MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.GridBestFitKey(), 100);
                    view.EndDataUpdate();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, @"RptCashVsCreditSummary/LoadData", @"AppReports.Operations.RptCashVsCreditSummary", null, Localization2.UiStrings.LoadErrorDetail());
                MessageBox.Show(@"خطأ أثناء تحميل التقرير", @"خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit after the controls were disabled, including errors and
                // cancellation, so the form never stays locked.
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUiEnabled(true);
            }
        }

        private void SetUiEnabled(bool ready)
        {
            BtnLoad.Enabled = ready;
            BtnPrint.Enabled = ready;
            LkpInvType.Enabled = ready;
            TxtDateFrom.Enabled = ready;
            TxtDateTo.Enabled = ready;
        }

        /// <summary>
        /// Catches anything LoadData does not handle itself, for example from its setup or finally
        /// code, so the async void handler does not let an exception escape.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadData();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, @"حدث خطأ أثناء تحميل البيانات.", @"نشرة النقد مقابل الآجل", null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private string BuildTypeFilter()
        {
            // When the lookup shows no text the filter line is empty; otherwise it carries a label
            // plus the shown kind name.
            return string.IsNullOrWhiteSpace(LkpInvType.Text) ? "" : @"النوع: " + LkpInvType.Text;
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.PrintFromGrid(this, Gc,
                @"نشرة النقد مقابل الآجل", @"الإجماليات أسبوعياً", BuildTypeFilter(), TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date, false);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.ExportPdfFromGrid(this, Gc,
                @"نشرة النقد مقابل الآجل", @"الإجماليات أسبوعياً", BuildTypeFilter(), TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date, false);
        }

        private void BtnClose_Click(object sender, EventArgs e) => Close();

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels a pending load; see LoadData for how far the cancellation reaches.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        private void LkpInvType_KeyDown(object sender, KeyEventArgs e)
        {
            // Backspace or Delete resets the lookup to null, meaning all kinds, and marks the key
            // handled so the editor does not process it further.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpInvType.EditValue = null;
                e.Handled = true;
            }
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
        /// Builds the nested layout: a top panel holding the kind lookup, date editors and buttons,
        /// with the grid below it; BtnLoad is the form's accept button, so Enter triggers loading.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            PnlTop = new DevExpress.XtraEditors.PanelControl();
            layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            BtnExport = new DevExpress.XtraEditors.SimpleButton();
            BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            LkpInvType = new DevExpress.XtraEditors.GridLookUpEdit();
            gridView3 = new DevExpress.XtraGrid.Views.Grid.GridView();
            TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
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
            ((System.ComponentModel.ISupportInitialize)LkpInvType.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem9).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem14).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem15).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).BeginInit();
            SuspendLayout();
            // layoutControl1
            layoutControl1.Controls.Add(PnlTop);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = Localization2.UiStrings.LayoutControl1Name();
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1003, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = Localization2.UiStrings.LayoutControl1Name();
            // PnlTop
            PnlTop.Controls.Add(layoutControl2);
            PnlTop.Location = new Point(6, 6);
            PnlTop.Name = Localization2.UiStrings.PnlTopName();
            PnlTop.Size = new Size(991, 138);
            PnlTop.TabIndex = 0;
            // layoutControl2
            layoutControl2.Controls.Add(BtnExport);
            layoutControl2.Controls.Add(BtnLoad);
            layoutControl2.Controls.Add(BtnPrint);
            layoutControl2.Controls.Add(LkpInvType);
            layoutControl2.Controls.Add(TxtDateFrom);
            layoutControl2.Controls.Add(TxtDateTo);
            layoutControl2.Dock = DockStyle.Fill;
            layoutControl2.Location = new Point(2, 2);
            layoutControl2.Name = Localization2.UiStrings.LayoutControl2Name();
            layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl2.Root = layoutControlGroup2;
            layoutControl2.Size = new Size(987, 134);
            layoutControl2.TabIndex = 0;
            layoutControl2.Text = Localization2.UiStrings.LayoutControl2Name();
            // BtnExport
            BtnExport.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(19, 85);
            BtnExport.Name = Localization2.UiStrings.BtnExportName();
            BtnExport.Size = new Size(316, 30);
            BtnExport.StyleController = layoutControl2;
            BtnExport.TabIndex = 20;
            BtnExport.Text = Localization2.UiStrings.BtnExportText();
            BtnExport.Click += BtnExport_Click;
            // BtnLoad
            BtnLoad.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(665, 85);
            BtnLoad.Name = Localization2.UiStrings.BtnLoadName();
            BtnLoad.Size = new Size(303, 30);
            BtnLoad.StyleController = layoutControl2;
            BtnLoad.TabIndex = 7;
            BtnLoad.Text = Localization2.UiStrings.BtnLoadText();
            BtnLoad.Click += BtnLoad_Click;
            // BtnPrint
            BtnPrint.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(341, 85);
            BtnPrint.Name = Localization2.UiStrings.BtnPrintName();
            BtnPrint.Size = new Size(318, 30);
            BtnPrint.StyleController = layoutControl2;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = Localization2.UiStrings.BtnPrintText();
            BtnPrint.Click += BtnPrint_Click;
            // LkpInvType
            LkpInvType.Location = new Point(19, 41);
            LkpInvType.Name = Localization2.UiStrings.LkpInvTypeName();
            LkpInvType.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            LkpInvType.Properties.Appearance.Options.UseFont = true;
            LkpInvType.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpInvType.Properties.NullText = string.Empty;
            LkpInvType.Properties.PopupView = gridView3;
            LkpInvType.Size = new Size(287, 38);
            LkpInvType.StyleController = layoutControl2;
            LkpInvType.TabIndex = 4;
            // gridView3
            gridView3.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView3.Name = Localization2.UiStrings.GridView3Name();
            gridView3.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView3.OptionsView.ShowGroupPanel = false;
            // TxtDateFrom
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new Point(665, 41);
            TxtDateFrom.Name = Localization2.UiStrings.TxtDateFromName();
            TxtDateFrom.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.DisplayFormat.FormatString = string.Empty;
            TxtDateFrom.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            TxtDateFrom.Properties.EditFormat.FormatString = string.Empty;
            TxtDateFrom.Properties.EditFormat.FormatType = FormatType.DateTime;
            TxtDateFrom.Properties.MaskSettings.Set(Localization2.UiStrings.MaskSettingKey(), string.Empty);
            TxtDateFrom.Size = new Size(257, 38);
            TxtDateFrom.StyleController = layoutControl2;
            TxtDateFrom.TabIndex = 2;
            // TxtDateTo
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new Point(341, 41);
            TxtDateTo.Name = Localization2.UiStrings.TxtDateToName();
            TxtDateTo.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.DisplayFormat.FormatString = string.Empty;
            TxtDateTo.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            TxtDateTo.Properties.EditFormat.FormatString = string.Empty;
            TxtDateTo.Properties.EditFormat.FormatType = FormatType.DateTime;
            TxtDateTo.Properties.MaskSettings.Set(Localization2.UiStrings.MaskSettingKey(), string.Empty);
            TxtDateTo.Size = new Size(271, 38);
            TxtDateTo.StyleController = layoutControl2;
            TxtDateTo.TabIndex = 2;
            // layoutControlGroup2
            layoutControlGroup2.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutControlGroup2.GroupBordersVisible = false;
            layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlGroup3 });
            layoutControlGroup2.Name = Localization2.UiStrings.RootName();
            layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup2.Size = new Size(987, 134);
            layoutControlGroup2.TextVisible = false;
            // layoutControlGroup3
            layoutControlGroup3.AppearanceGroup.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup3.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup3.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem9, layoutControlItem13, layoutControlItem1, layoutControlItem12, layoutControlItem14, layoutControlItem2 });
            layoutControlGroup3.Location = new Point(0, 0);
            layoutControlGroup3.Name = Localization2.UiStrings.LayoutControlGroup3Name();
            layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup3.Size = new Size(975, 122);
            layoutControlGroup3.Text = Localization2.UiStrings.FilterGroupText();
            // layoutControlItem9
            layoutControlItem9.Control = LkpInvType;
            layoutControlItem9.Location = new Point(0, 0);
            layoutControlItem9.Name = Localization2.UiStrings.LayoutControlItem9Name();
            layoutControlItem9.Size = new Size(322, 44);
            layoutControlItem9.Text = Localization2.UiStrings.InvoiceTypeLabel();
            layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem9.TextToControlDistance = 5;
            // layoutControlItem13
            layoutControlItem13.Control = TxtDateFrom;
            layoutControlItem13.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem13.CustomizationFormText = Localization2.UiStrings.FromDateLabel();
            layoutControlItem13.Location = new Point(646, 0);
            layoutControlItem13.Name = Localization2.UiStrings.LayoutControlItem13Name();
            layoutControlItem13.Size = new Size(309, 44);
            layoutControlItem13.Text = Localization2.UiStrings.FromDateLabel();
            layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem13.TextToControlDistance = 5;
            // layoutControlItem1
            layoutControlItem1.Control = BtnPrint;
            layoutControlItem1.Location = new Point(322, 44);
            layoutControlItem1.Name = Localization2.UiStrings.LayoutControlItem1Name();
            layoutControlItem1.Size = new Size(324, 36);
            layoutControlItem1.TextVisible = false;
            // layoutControlItem12
            layoutControlItem12.Control = BtnLoad;
            layoutControlItem12.Location = new Point(646, 44);
            layoutControlItem12.Name = Localization2.UiStrings.LayoutControlItem12Name();
            layoutControlItem12.Size = new Size(309, 36);
            layoutControlItem12.TextVisible = false;
            // layoutControlItem14
            layoutControlItem14.Control = TxtDateTo;
            layoutControlItem14.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem14.CustomizationFormText = Localization2.UiStrings.FromDateLabel();
            layoutControlItem14.Location = new Point(322, 0);
            layoutControlItem14.Name = Localization2.UiStrings.LayoutControlItem14Name();
            layoutControlItem14.Size = new Size(324, 44);
            layoutControlItem14.Text = Localization2.UiStrings.ToDateLabel();
            layoutControlItem14.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem14.TextToControlDistance = 5;
            // layoutControlItem2
            layoutControlItem2.Control = BtnExport;
            layoutControlItem2.Location = new Point(0, 44);
            layoutControlItem2.Name = Localization2.UiStrings.LayoutControlItem2Name();
            layoutControlItem2.Size = new Size(322, 36);
            layoutControlItem2.TextVisible = false;
            // Gc
            Gc.Location = new Point(18, 162);
            Gc.MainView = Gv;
            Gc.Name = Localization2.UiStrings.GcName();
            Gc.Size = new Size(967, 573);
            Gc.TabIndex = 2;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });
            // Gv
            Gv.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = Localization2.UiStrings.GvName();
            Gv.OptionsView.ShowGroupPanel = false;
            // Root
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem15, layoutControlItem7 });
            Root.Name = Localization2.UiStrings.RootName();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new Size(1003, 753);
            // layoutControlItem15
            layoutControlItem15.Control = PnlTop;
            layoutControlItem15.Location = new Point(0, 0);
            layoutControlItem15.Name = Localization2.UiStrings.LayoutControlItem15Name();
            layoutControlItem15.Size = new Size(997, 144);
            layoutControlItem15.TextVisible = false;
            // layoutControlItem7
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new Point(0, 144);
            layoutControlItem7.Name = Localization2.UiStrings.LayoutControlItem12Name();
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new Size(997, 603);
            layoutControlItem7.TextVisible = false;
            // RptCashVsCreditSummary
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1003, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = @"AppReports.Operations.RptCashVsCreditSummary";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = @"الإجماليات أسبوعياً";
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)PnlTop).EndInit();
            PnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl2).EndInit();
            layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)LkpInvType.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView3).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem9).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem14).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem15).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }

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
        /// <summary>
        /// Kind filter whose EditValue is read by LoadData as a nullable int.
        /// </summary>
        private DevExpress.XtraEditors.GridLookUpEdit LkpInvType;
        /// <summary>
        /// Popup view of the kind lookup, configured in BindInvTypeLookup.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView gridView3;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;

        /// <summary>
        /// Row type for the kind lookup: ID is the value passed to the query, and Name is the text
        /// shown.
        /// </summary>
        private class InvoiceKindItem
        {
            public int? ID { get; set; }
            public string Name { get; set; }
        }
    }
}
