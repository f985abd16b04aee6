/*
 * Builds a per-user sales summary screen: the user picks a date range and optional invoice type,
 * pay type and user, then BtnLoad runs GetData, which queries OpsInventoryReports.GetSalesByUser
 * on a worker thread and binds the resulting DataTable to the grid. The invoice-type and pay-type
 * lookups are filled synchronously in the constructor from fixed ID lists, while the user lookup
 * is loaded asynchronously, first from a delayed call in Load and again on demand before each
 * query, through EnsureLookupsLoadedAsync. The grid's columns, number formats, footer sums and
 * permission-based hiding are all set once in InitGrid. Print and PDF export pass the bound grid,
 * the date range and a text summary of the chosen filters to UnifiedGridReportHelper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Classes.Classes_Login;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;

namespace RalveDor.AppReports.Operations
{
    public partial class RptOpsInvoicesByUser : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Token source for the running query; each GetData call cancels the previous one, and
        /// closing the form cancels the current one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Handle of the overlay shown over the grid while a query runs; cleared in GetData's
        /// finally block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Non-null only while a user-lookup load is in flight, so concurrent callers await the
        /// same load instead of starting a second one.
        /// </summary>
        private Task _lookupsLoadingTask;
        /// <summary>
        /// Set only after a user-lookup load succeeds; while false, every EnsureLookupsLoadedAsync
        /// call tries again.
        /// </summary>
        private bool _lookupsLoaded;

        /// <summary>
        /// xUser keeps the user lookup table that is bound to LkpUser after each successful load.
        /// </summary>
        Account xAccount = new Account();
        User xUser = new User();
        Stores xStores = new Stores();
        public RptOpsInvoicesByUser()
        {
            // Designer controls must exist before the date range, grid columns and lookups below
            // are configured on them.
            InitializeComponent();
            AppReports.Common.DaqiqReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);

            InitGrid();
            InitInvoiceTypeLkp();
            InitPayTypeLkp();
        }

        private void InitInvoiceTypeLkp()
        {
            // Fixed list of invoice-type IDs offered as filters; the display names come from
            // ReportFormatHelper, so only these three IDs can be chosen.
            LkpType.Properties.DataSource = new List<ClsStatic.ValueAndID>
            {
                new ClsStatic.ValueAndID{ ID = 1, Name = ReportFormatHelper.GetInvoiceTypeName(1, null) },
                new ClsStatic.ValueAndID{ ID = 3, Name = ReportFormatHelper.GetInvoiceTypeName(3, null) },
                new ClsStatic.ValueAndID{ ID = 7, Name = ReportFormatHelper.GetInvoiceTypeName(7, null) }
            };
            LkpType.Properties.DisplayMember = "Name";
            LkpType.Properties.ValueMember = "ID";
            LkpType.Properties.ShowFooter = false;
            if (LkpType.Properties.View is GridView gv)
            {
                gv.PopulateColumns(LkpType.Properties.DataSource);
                // The ID column is hidden, so the popup shows only the name column.
                if (gv.Columns[LkpType.Properties.ValueMember] != null) gv.Columns[LkpType.Properties.ValueMember].Visible = false;
                if (gv.Columns[LkpType.Properties.DisplayMember] != null) gv.Columns[LkpType.Properties.DisplayMember].Caption = "عنوان";
                gv.OptionsView.ShowColumnHeaders = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(gv, "RptOpsInvoicesByUser.LkpType", 50);
                LkpType.Properties.NullText = "";
                LkpType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                LkpType.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            }
        }

        private void InitPayTypeLkp()
        {
            // Pay-type IDs 0 to 5, each named by ReportFormatHelper; the selected ID is passed as
            // the payType filter.
            LkpPayType.Properties.DataSource = new List<ClsStatic.ValueAndID>
            {
                new ClsStatic.ValueAndID{ ID = 0, Name = ReportFormatHelper.GetPayTypeName(0, null) },
                new ClsStatic.ValueAndID{ ID = 1, Name = ReportFormatHelper.GetPayTypeName(1, null) },
                new ClsStatic.ValueAndID{ ID = 2, Name = ReportFormatHelper.GetPayTypeName(2, null) },
                new ClsStatic.ValueAndID{ ID = 3, Name = ReportFormatHelper.GetPayTypeName(3, null) },
                new ClsStatic.ValueAndID{ ID = 4, Name = ReportFormatHelper.GetPayTypeName(4, null) },
                new ClsStatic.ValueAndID{ ID = 5, Name = ReportFormatHelper.GetPayTypeName(5, null) }
            };
            LkpPayType.Properties.DisplayMember = "Name";
            LkpPayType.Properties.ValueMember = "ID";
            LkpPayType.Properties.ShowFooter = false;
            if (LkpPayType.Properties.View is GridView gv)
            {
                gv.PopulateColumns(LkpPayType.Properties.DataSource);
                if (gv.Columns[LkpPayType.Properties.ValueMember] != null) gv.Columns[LkpPayType.Properties.ValueMember].Visible = false;
                if (gv.Columns[LkpPayType.Properties.DisplayMember] != null) gv.Columns[LkpPayType.Properties.DisplayMember].Caption = "عنوان";
                gv.OptionsView.ShowColumnHeaders = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(gv, "RptOpsInvoicesByUser.LkpPayType", 50);
                LkpPayType.Properties.NullText = "";
                LkpPayType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                LkpPayType.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            }
        }

        /// <summary>
        /// Binds a DataTable to a grid lookup and rebuilds its popup columns; when defaultColumn is
        /// given and present, the first row whose value is not "0" and whose default flag is true
        /// becomes the selection. Example: rows (ID 0, true), (5, false), (7, true) select 7,
        /// because row 0 is skipped by the "0" check.
        /// </summary>
        public void InitializeLkp(GridLookUpEdit lkp, DataTable dataSource, string displayMember, string valueMember, string defaultColumn = null)
        {
            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.NullText = "";
            lkp.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            lkp.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            // In this form the method is called without defaultColumn, so this scan is skipped and
            // the selection is restored separately by SetLookupDefaultValue.
            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
            {
                foreach (DataRow row in dataSource.Rows)
                {
                    if (row[valueMember].ToString() != "0" && Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        break;
                    }
                }
            }

            if (lkp.Properties.View is GridView gv)
            {
                // Columns are cleared first so a reload does not add duplicate columns to the
                // popup view.
                gv.Columns.Clear();
                gv.PopulateColumns(lkp.Properties.DataSource);
                gv.OptionsView.ShowColumnHeaders = true;
                gv.OptionsView.ShowIndicator = false;
                gv.OptionsView.ShowAutoFilterRow = true;
                gv.OptionsBehavior.Editable = false;

                if (gv.Columns[valueMember] != null)
                    gv.Columns[valueMember].Visible = false;

                if (!string.IsNullOrEmpty(defaultColumn) && gv.Columns[defaultColumn] != null)
                    gv.Columns[defaultColumn].Visible = false;

                MelroliaUiPerformanceHelper.SafeBestFitColumns(gv, "RptOpsInvoicesByUser.Lookup", 80);
            }
        }

        #region ====== Grid ======
        private void InitGrid()
        {
            // Gv is the designer's MainView; the cast only fails if another view type is assigned,
            // and in that case nothing is configured.
            var view = Gc.MainView as GridView;
            if (view == null) return;

            // BeginUpdate/EndUpdate wrap all column changes so the view redraws once at the end.
            view.BeginUpdate();
            view.Columns.Clear();

            // فقط خواندنی
            view.OptionsBehavior.ReadOnly = true;

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;

            // وسط‌چین هدر و سلول‌ها
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            // هدرها Bold
            view.Appearance.HeaderPanel.Font = new System.Drawing.Font(view.Appearance.HeaderPanel.Font,
                                                                      System.Drawing.FontStyle.Bold);

            // ردیف
            var cIdx = view.Columns.AddVisible("RowNumber", "ردیف");
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;
            view.CustomUnboundColumnData += (s, e) =>
            {
                // ListSourceRowIndex is the row's position in the DataTable, not its position on
                // screen, so after sorting the numbers follow source order: the first data row
                // always shows 1 wherever it lands.
                if (e.Column == cIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            // ستون‌ها
            view.Columns.AddVisible("UserName", "کاربر(تسویه)").Width = 160;
            view.Columns.AddVisible("InvoiceCount", "تعداد فاکتور").Width = 110;
            view.Columns.AddVisible("TotalQty", "مجموع مقدار").Width = 110;
            view.Columns.AddVisible("TotalSales", "جمع فروش").Width = 130;
            view.Columns.AddVisible("TotalProfit", "جمع سود").Width = 120;
            view.Columns.AddVisible("TotalDiscount", "جمع تخفیف").Width = 130;

            // استایل ارقام
            var moneyCols = new[] { "TotalSales", "TotalProfit", "TotalDiscount" };
            foreach (var cn in new[] { "InvoiceCount", "TotalQty", "TotalSales", "TotalProfit", "TotalDiscount" })
            {
                var col = view.Columns[cn];
                if (col == null) continue;

                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = (Array.IndexOf(moneyCols, cn) >= 0)
                    ? MelroliaMoneyPrint.BaseColumnFormat
                    : "#,0.##;-#,0.##;0";

                // Numbers are right-aligned (Far), overriding the centred row alignment set above.
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }

            // تجمیع‌ها (نمایش در Footer)
            void SetColumnSummary(string fieldName, string fmt)
            {
                var col = view.Columns[fieldName];
                if (col == null) return;

                col.Summary.Clear();
                col.Summary.Add(new DevExpress.XtraGrid.GridColumnSummaryItem(
                    DevExpress.Data.SummaryItemType.Sum,
                    fieldName,
                    MelroliaMoneyPrint.SummaryFormat(fmt)
                ));
            }

            SetColumnSummary("InvoiceCount", "{0:#,0.##}");
            SetColumnSummary("TotalQty", "{0:#,0.##}");
            SetColumnSummary("TotalSales", "{0:#,0.##}");
            SetColumnSummary("TotalProfit", "{0:#,0.##}");
            SetColumnSummary("TotalDiscount", "{0:#,0.##}");

            // Runs after the columns exist, so the permission check can hide them before the first
            // data bind.
            ApplyCostProfitColumnVisibility(view);
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "RptOpsInvoicesByUser.Gv", 80);
            view.EndUpdate();
        }

        /// <summary>
        /// Reads the form's permissions and hides TotalProfit and TotalDiscount unless the user may
        /// view both cost and profit. Both flags start false, so if the permission lookup throws,
        /// the error is logged and both columns stay hidden.
        /// </summary>
        private static void ApplyCostProfitColumnVisibility(GridView view)
        {
            bool canCost = false;
            bool canProfit = false;

            try
            {
                var perm = Permission.PermissionService.For("RptOpsInvoicesByUser");
                canCost = perm?.CanViewCost == true;
                canProfit = perm?.CanViewProfit == true;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    Models.DaqiqErrorCategory.Reporting,
                    operationName: "RptOpsInvoicesByUser",
                    sourceForm: "InitGrid",
                    handlingAction: "ApplyCostProfitColumnVisibility",
                    severity: Models.DaqiqErrorSeverity.Error);
            }

            // Both columns use the same condition: having only cost or only profit permission is
            // not enough to see either column.
            SetColumnVisibility(view.Columns["TotalProfit"], canCost && canProfit);
            SetColumnVisibility(view.Columns["TotalDiscount"], canCost && canProfit);
        }

        /// <summary>
        /// Only ever hides a column: a true value or a missing column leaves it unchanged, and a
        /// hidden column is also removed from the customization form so the user cannot bring it
        /// back.
        /// </summary>
        private static void SetColumnVisibility(GridColumn column, bool visible)
        {
            if (column == null || visible)
                return;

            column.Visible = false;
            column.OptionsColumn.ShowInCustomizationForm = false;
        }
        #endregion

        #region ====== Methods ======
        /// <summary>
        /// Single entry point for loading the user lookup: it returns at once after a successful
        /// load, joins an in-flight load if there is one, and otherwise starts a new load and
        /// clears the in-flight task when it ends, whether it succeeded or failed.
        /// </summary>
        private async Task EnsureLookupsLoadedAsync(bool showErrors)
        {
            if (_lookupsLoaded)
                return;

            if (_lookupsLoadingTask != null)
            {
                await _lookupsLoadingTask.ConfigureAwait(true);
                return;
            }

            // The task is stored before it is awaited, so a second caller arriving during the
            // await sees it and waits on the same load.
            _lookupsLoadingTask = LoadLookupsAsync(showErrors);
            try
            {
                await _lookupsLoadingTask.ConfigureAwait(true);
            }
            finally
            {
                _lookupsLoadingTask = null;
            }
        }

        private async Task LoadLookupsAsync(bool showErrors)
        {
            // The current user selection is captured before rebinding, because InitializeLkp
            // replaces the data source.
            var previousUser = LkpUser.EditValue;
            try
            {
                // The database call runs off the UI thread; ConfigureAwait(true) returns to the UI
                // thread, which the control updates below need.
                var data = await Task.Run(() =>
                {
                    var user = new User();
                    user.Data_Get_Lkp();

                    // The lookup table is copied so the table bound to LkpUser is separate from
                    // the one held by the worker's User instance.
                    return new UsersResult
                    {
                        Users = user.Dt_Get_Lkp == null ? new DataTable() : user.Dt_Get_Lkp.Copy()
                    };
                }).ConfigureAwait(true);

                xUser.Dt_Get_Lkp = data.Users ?? new DataTable();
                InitializeLkp(LkpUser, xUser.Dt_Get_Lkp, "UserName", "ID");

                // فعال کردن پاک‌کردن مقدار با Delete / Backspace
                EnableClearButton(LkpUser);

                // Restores the earlier selection after the rebind; a null or DBNull previous value
                // leaves the lookup empty.
                SetLookupDefaultValue(LkpUser, previousUser);

                _lookupsLoaded = true;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    Models.DaqiqErrorCategory.Database,
                    operationName: "RptOpsInvoicesByUser",
                    sourceForm: "LoadLookupsAsync",
                    handlingAction: "EnsureLookupsLoaded",
                    severity: Models.DaqiqErrorSeverity.Error);

                // Errors are swallowed here, so awaiting callers continue; a message is shown only
                // for the user-triggered path, not for the silent load started from Load.
                if (showErrors)
                {
                    MessageBox.Show(
                        "بارگذاری اطلاعات پایه گزارش با خطا مواجه شد.",
                        "خطا",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        private static void SetLookupDefaultValue(GridLookUpEdit lkp, object defaultValue)
        {
            if (lkp == null || defaultValue == null || defaultValue == DBNull.Value)
                return;


            lkp.EditValue = defaultValue;
        }

        /// <summary>
        /// Runs one report query: it validates the dates, makes sure the user lookup is loaded,
        /// reads the filters, disables input, shows an overlay, queries on a worker thread, then
        /// binds the result or reports that there is no data.
        /// </summary>
        private async Task GetData()
        {
            // Cancelling the previous source stops a query that has not yet begun on the worker;
            // once GetSalesByUser is running, the token is not checked again.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Both dates are truncated to midnight, so only calendar days are compared and passed
            // to the query.
            DateTime d1 = TxtDateFrom.DateTime.Date; // هر چی بود صبح صفر
            DateTime d2 = TxtDateTo.DateTime.Date;
            if (d2 < d1)
            {
                MessageBox.Show("از تاریخ نباید بزرگ‌تر از تا تاریخ باشد.",
                    "توجه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Awaited before the filters are read so that a selection restored in LkpUser by the
            // lookup load is included.
            await EnsureLookupsLoadedAsync(showErrors: true);

            // The "as int?" casts give null when a lookup is cleared or its value is not a boxed
            // int, and a null is passed to the query as "no filter" for that field.
            int? invoiceType = LkpType.EditValue as int?;
            int? payType = LkpPayType.EditValue as int?;
            int? userId = LkpUser.EditValue as int?;

            SetActionsEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                var repo = new OpsInventoryReports();
                var dt = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return repo.GetSalesByUser(d1, d2, invoiceType, payType, userId);
                }, ct);

                // An empty or null result clears the grid, so stale rows from an earlier query are
                // not left on screen.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show("داده‌ای برای نمایش وجود ندارد.",
                        "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                }
                else
                {
                    var view = (GridView)Gc.MainView;
                    // BeginDataUpdate/EndDataUpdate wrap the rebind and column fitting so the view
                    // refreshes once.
                    view.BeginDataUpdate();
                    Gc.DataSource = dt;
                    MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "RptOpsInvoicesByUser.Gv", 100);
                    view.EndDataUpdate();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    Models.DaqiqErrorCategory.Printing,
                    operationName: "RptOpsInvoicesByUser",
                    sourceForm: "RptOpsInvoicesByUser",
                    handlingAction: "BtnPrint_Click",
                    severity: Models.DaqiqErrorSeverity.Error);
                MessageBox.Show("خطا در تهیه چاپ مدرن",
                    "گزارش فروش به تفکیک کاربر", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block always closes the overlay and re-enables the inputs, including
                // after a cancelled or failed query.
                if (_overlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_overlay);
                }

                _overlay = null;
                SetActionsEnabled(true);
            }
        }

        /// <summary>
        /// Toggles the buttons and filter editors together so no new query or print can start while
        /// one is running.
        /// </summary>
        private void SetActionsEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpType.Enabled = enabled;
            LkpPayType.Enabled = enabled;
            LkpUser.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }
        private void RptOpsInvoicesByUser_Load(object sender, EventArgs e)
        {
            // Defers the first user-lookup load until after the form is shown; the task is
            // discarded and errors are not shown, so a failure only leaves the lookup to be loaded
            // again on the next query.
            MelroliaUiPerformanceHelper.RunDelayed(this, "RptOpsInvoicesByUser.LoadLookups", () =>
            {
                _ = EnsureLookupsLoadedAsync(showErrors: false);
            }, 500, 700);
        }

        /// <summary>
        /// Builds the report subtitle from the lookups' display text, joining only non-empty
        /// filters with " | "; for example, a user and a pay type selected give two labelled parts
        /// and no invoice-type part, and no filters give an empty string.
        /// </summary>
        private string BuildReportFilterSummary()
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(LkpUser.Text))
                parts.Add("کاربر: " + LkpUser.Text);

            if (!string.IsNullOrWhiteSpace(LkpType.Text))
                parts.Add("نوع فاکتور: " + LkpType.Text);

            if (!string.IsNullOrWhiteSpace(LkpPayType.Text))
                parts.Add("روش پرداخت: " + LkpPayType.Text);

            return string.Join(" | ", parts);
        }
        /// <summary>
        /// Prints whatever the grid currently shows, with the editors' current dates, which may
        /// differ from those of the last loaded query if they were changed afterwards.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            AppReports.Common.UnifiedGridReportHelper.PrintFromGrid(
                owner: this,
                grid: Gc,
                code: Name,
                title: "گزارش فروش به تفکیک کاربر",
                subTitle: BuildReportFilterSummary(),
                dateFrom: TxtDateFrom.DateTime.Date,
                dateTo: TxtDateTo.DateTime.Date
                
               );
        }

        

        /// <summary>
        /// Lets the user lookup be cleared: typed text that is blank clears the value instead of
        /// being accepted as a new value, and Delete or Backspace sets it to null.
        /// </summary>
        private void EnableClearButton(GridLookUpEdit lkp)
        {
            // جلوگیری از ایجاد مقدار جدید در صورت تایپ بد
            lkp.ProcessNewValue += (s, e) =>
            {
                if (e.DisplayValue == null || string.IsNullOrWhiteSpace(e.DisplayValue.ToString()))
                {
                    e.Handled = true;
                    lkp.EditValue = null;
                }
            };

            // اطمینان از NullText
            lkp.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            lkp.Properties.NullText = "";

            // پاک‌کردن با Delete / Backspace
            lkp.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                {
                    lkp.EditValue = null;
                }
            };
        }
        /// <summary>
        /// Cancels a pending query before the form closes; the catch in GetData ignores the
        /// resulting OperationCanceledException.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
        private void LkpType_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete or Backspace clears the filter, and Handled stops the key from also editing
            // the text.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpType.EditValue = null;
                e.Handled = true;
            }
        }

        private void LkpPayType_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpPayType.EditValue = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// async void is used because this is an event handler; GetData handles its own query
        /// errors, and this catch reports anything that escapes it, such as a failure in date
        /// validation or lookup loading.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await GetData();
            }
            catch (Exception ex)
            {
                Classes.DaqiqUiGuard.Report(ex, "خطا در بارگذاری گزارش", nameof(RptOpsInvoicesByUser), null,
                    Models.DaqiqErrorCategory.Ui, Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Same inputs as BtnPrint_Click, but the helper writes a PDF instead of showing a print
        /// preview.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            AppReports.Common.UnifiedGridReportHelper.ExportPdfFromGrid(
                owner: this,
                grid: Gc,
                code: Name,
                title: "گزارش فروش به تفکیک کاربر",
                subTitle: BuildReportFilterSummary(),
                dateFrom: TxtDateFrom.DateTime.Date,
                dateTo: TxtDateTo.DateTime.Date
                );
        }
        #endregion

        /// <summary>
        /// Carries the copied user table from the worker thread back to the UI thread in
        /// LoadLookupsAsync.
        /// </summary>
        private sealed class UsersResult
        {
            public DataTable Users { get; set; }
        }
    }
}
