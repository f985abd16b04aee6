/*
 * Builds a purchases-by-supplier report window. The constructor sets a default date range, fills
 * the supplier lookup and lays out a read-only summary grid before wiring the buttons. Loading
 * runs the repository query on a worker thread with the chosen dates and optional supplier, then
 * binds the returned DataTable to the grid. Print and export hand the bound grid, a filter caption
 * built from the lookup text and the editor dates to a shared report helper. One
 * CancellationTokenSource is shared by successive loads and by form closing.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Models.Model;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using System;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppReports.Operations
{
    public partial class RptPurchasesBySupplier : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Replaced on each load after the previous one is cancelled; OnFormClosing cancels
        /// whichever instance is current.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Holds the supplier table that SetupSupplierLookup binds as the lookup's data source.
        /// </summary>
        Account xAccount = new Account();
        Stores xStores = new Stores();         // ستور اختياري

        // لنستخدم DevExpress.XtraSplashScreen صراحة لتجنب التعارض مع MelroliaZister.BusinessClasses.SplashScreenManager
        DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// InitializeComponent must run first so the date editors, lookup and grid exist before the
        /// default range and setup code touch them; button handlers are attached last.
        /// </summary>
        public RptPurchasesBySupplier()
        {


            InitializeComponent();
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            SetupSupplierLookup();
                        SetupDetailGrid();
            // LoadDetail catches its own exceptions, so nothing escapes this async lambda into the
            // WinForms event loop.
            BtnLoad.Click += async (s, e) => await LoadDetail();
            BtnPrint.Click += BtnPrint_Click;
            BtnExport.Click += BtnExport_Click;

        }



        private void SetupSupplierLookup()
        {
            // Called before Dt_Get_LkpAcc_Supplier is read, so whatever it fills is in place when
            // the table is bound below.
            xAccount.Data_Get_LkpAcc_Supplier();
            // Null input is allowed so the lookup can stay empty, which LoadDetail turns into a
            // null supplier ID.
            LkpAcc.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpAcc.Properties.NullText = "";
            LkpAcc.Properties.NullValuePrompt = "";
            LkpAcc.Properties.ValidateOnEnterKey = true;
            LkpAcc.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.ImmediatePopup = true;                                  // يفتح القائمة أثناء الكتابة
            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc_Supplier;                // قائمة الموردين
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc);
            LkpAcc.Properties.DisplayMember = "AccName";
            LkpAcc.Properties.ValueMember = "AccID";
            // Creates columns from the data source once DisplayMember and ValueMember are set;
            // each tweak below checks for null because a column exists only if the table has that
            // field.
            LkpAcc.Properties.PopulateViewColumns();
            var lookupView = LkpAcc.Properties.View as DevExpress.XtraGrid.Views.Grid.GridView;
            if (lookupView != null)
            {
                if (lookupView.Columns["AccID"] != null) lookupView.Columns["AccID"].Visible = false;
                if (lookupView.Columns["AccCode"] != null) lookupView.Columns["AccCode"].Caption = "رقم الحساب";
                if (lookupView.Columns["AccName"] != null) lookupView.Columns["AccName"].Caption = "اسم الحساب";
                if (lookupView.Columns["IsDefault"] != null) lookupView.Columns["IsDefault"].Caption = "افتراضي";
                if (lookupView.Columns["Ename"] != null) lookupView.Columns["Ename"].Caption = Localization2.UiStrings.aXP();
                if (lookupView.Columns["ParentAccID"] != null) lookupView.Columns["ParentAccID"].Visible = false;
                if (lookupView.Columns["AccType"] != null) lookupView.Columns["AccType"].Visible = false;
                if (lookupView.Columns["IsLeaf"] != null) lookupView.Columns["IsLeaf"].Visible = false;
                if (lookupView.Columns["IsActive"] != null) lookupView.Columns["IsActive"].Visible = false;
                if (lookupView.Columns["LastEditDateTime"] != null) lookupView.Columns["LastEditDateTime"].Visible = false;
            }
            LkpAcc.Properties.TextEditStyle = TextEditStyles.Standard;
            LkpAcc.KeyDown += LkpAcc_KeyDown;
        }

        /// <summary>
        /// Builds the result grid in code; if MainView exists but is not a GridView the second cast
        /// is still null and setup is skipped.
        /// </summary>
        void SetupDetailGrid()
        {
            var view = Gc.MainView as GridView;
            if (view == null)
            {
                if (Gc.MainView == null)
                {
                    var v = new GridView(Gc);
                    Gc.MainView = v;
                    view = v;
                }
                else
                {
                    view = Gc.MainView as GridView;
                }
            }
            if (view == null)
                return;

            view.BeginUpdate();
            // Removes any existing columns so only those added here show; their field names must
            // match the columns of the table returned by GetPurchasesBySupplier.
            view.Columns.Clear();

            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowAutoFilterRow = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new Font(view.Appearance.HeaderPanel.Font, FontStyle.Bold);
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            // MC الأعمدة الثابتة
            var col = view.Columns.AddVisible("AccID", "SupplierID");
            col.Visible = false;

            // Unbound row number column, filled by the CustomUnboundColumnData handler below.
            var cIdx = view.Columns.AddVisible("VIEW_Index", "ت");
            cIdx.UnboundType = UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;

            view.CustomUnboundColumnData += (s, e) =>
            {
                // ListSourceRowIndex is the position in the data source, not in the sorted view,
                // so the first data row shows 1 wherever sorting moves it.
                if (e.Column == cIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            var cSupplier = view.Columns.AddVisible("AccName", "المورد");
            cSupplier.Width = 220;

            var cCount = view.Columns.AddVisible("InvCount", "عدد الفواتير");
            cCount.Width = 130;

            var cTotal = view.Columns.AddVisible("TotalAmount", "اجمالي الفواتير");
            cTotal.Width = 130;

            // تنسيق الأرقام
            foreach (var f in new[] { "InvCount", "TotalAmount" })
            {
                // Missing columns are skipped; both counts and amounts use the money format and
                // are right-aligned.
                var c = view.Columns[f];
                if (c != null)
                {
                    c.DisplayFormat.FormatType = FormatType.Numeric;
                    c.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                    c.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                    c.OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                }
            }

            // الفوتر
            void sum(string f, string d)
            {
                // Clears earlier summaries so a repeated call does not stack a second Sum; e.g.
                // suppliers with 2, 5 and 1 invoices give a footer of 8.
                var colT = view.Columns[f];
                if (colT == null) return;

                colT.Summary.Clear();
                colT.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, f, MelroliaMoneyPrint.SummaryFormat(d)));
            }

            sum("InvCount", Localization2.UiStrings.Dcw());
            sum("TotalAmount", Localization2.UiStrings.Dcw());


            // Runs after the summaries are added, so hiding TotalAmount also removes its footer
            // total from view.
            ApplyCostColumnFooterPermission(view);

            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.DDd(), 100);

            view.EndUpdate();
        }

        /// <summary>
        /// Cost stays hidden unless the permission lookup returns a non-null access with
        /// CanViewCost set; any exception is logged and also leaves it hidden.
        /// </summary>
        private static void ApplyCostColumnFooterPermission(GridView view)
        {
            bool canViewCost = false;
            try
            {
                var access = RalveDor.Permission.PermissionService.For("RptPurchasesBySupplier");
                canViewCost = access != null && access.CanViewCost;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "RptPurchasesBySupplier.ApplyCostColumnFooterPermission", "RptPurchasesBySupplier", null, Localization2.UiStrings.DDe());
            }

            SetCostVisibility(view.Columns["TotalAmount"], canViewCost);
        }

        /// <summary>
        /// Only ever hides: a null column or granted permission leaves the column as it is, and
        /// removing it from the customization form keeps users from showing it again.
        /// </summary>
        private static void SetCostVisibility(GridColumn column, bool canView)
        {
            if (column == null || canView)
                return;

            column.Visible = false;
            column.OptionsColumn.ShowInCustomizationForm = false;
        }

        private async Task LoadDetail()
        {
            try
            {
                // Signals the previous load before a new source replaces it.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;

                // Time parts are dropped so the range compares whole days; e.g. a From value of
                // 14:30 on a day becomes midnight of that day.
                DateTime fromDate = TxtDateFrom.DateTime.Date;
                DateTime toDate = TxtDateTo.DateTime.Date;

                // Equal dates pass, giving a single-day report.
                if (toDate < fromDate)
                {
                    MessageBox.Show("⚠️ تاريخ احداهما أكبر من الاخر", "تنبيه",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Yields null when nothing is selected, and also for any EditValue that is not a
                // boxed int.
                int? supplierID = LkpAcc.EditValue as int?;

                // جنبنه تعطيل العناصر أثناء التحميل لتجنب نقرات متعددة/تضارب/تكرار التحديثات وقائمة.
                SetUIEnabled(false);

                // اظهر SplashScreen إلى أن تكتمل التحميل
                _overlay = DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(Gc);

                var repo = new OpsInventoryReports();

                // نفذ استعلامك(ات) داخل Task ثم عيّن النتيجة على الخيط تعزيز 
                DataTable dt = await Task.Run(() =>
                {
                    // The token is checked only before the query begins; cancelling later does not
                    // interrupt GetPurchasesBySupplier.
                    ct.ThrowIfCancellationRequested();
                    return repo.GetPurchasesBySupplier(fromDate, toDate, supplierID);
                }, ct);

                var view = (GridView)Gc.MainView;
                // An empty or null result clears the grid so rows from an earlier load are not
                // left showing.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show("⛔ لا توجد بيانات بناء على التحديدات 😔.",
                        "تحذير فارغ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                    return;
                }

                // Batches the rebind and column fitting into one grid refresh.
                view.BeginDataUpdate();
                Gc.DataSource = dt;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.DDd(), 100);
                view.EndDataUpdate();
            }
            catch (OperationCanceledException)
            {
                // الغاء الطلب عمدا ضد  عدم المعالجة
            }
            catch (Exception ex)
            {
                // Any other failure is logged under the reporting category, then reported to the
                // user.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "RptPurchasesBySupplier.LoadDetail", "RptPurchasesBySupplier", null, Localization2.UiStrings.lhx());
                MessageBox.Show("❌ خطأ أثناء عرض التقرير", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The overlay is null when validation returned before it was shown.
                if (_overlay != null)
                    DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUIEnabled(true);
            }
        }

        /// <summary>
        /// Toggles the load and print buttons, the supplier lookup and both date editors together.
        /// </summary>
        private void SetUIEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpAcc.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// Prints whatever the grid currently holds; the dates are read from the editors at click
        /// time, not from the last load.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            var filter = BuildReportFilter();
            UnifiedGridReportHelper.PrintFromGrid(
                this,
                Gc,
                "RptPurchasesBySupplier",
                "تقرير المقبوضات حسب المورد",
                filter,
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date);
        }

        /// <summary>
        /// Returns an empty string when no supplier text is shown; otherwise one labelled part with
        /// the lookup text, joined by " | ".
        /// </summary>
        private string BuildReportFilter()
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(LkpAcc.Text))
                parts.Add("المورد: " + LkpAcc.Text);
            return string.Join(" | ", parts);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            var filter = BuildReportFilter();
            // Same inputs as printing, sent to the PDF export path of the helper.
            UnifiedGridReportHelper.ExportPdfFromGrid(
                this,
                Gc,
                "RptPurchasesBySupplier",
                "تقرير المقبوضات حسب المورد",
                filter,
                TxtDateFrom.DateTime.Date,
                TxtDateTo.DateTime.Date);
        }

        /// <summary>
        /// Cancels a pending load before the base class closes the form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        private void LkpAcc_KeyDown(object sender, KeyEventArgs e)
        {
            // Backspace or Delete clears the selection, so the next load passes a null supplier
            // ID.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                LkpAcc.EditValue = null;
        }
                    
    }


}
