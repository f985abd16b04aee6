/*
 * Builds an invoice register report form: the user picks a date range and optional filters for
 * operation type, payment type, employee, store and account, then loads rows into a read-only grid
 * that can be printed or exported to PDF. The two fixed lookups and the grid columns are built in
 * the constructor. The account, user and store lookups are read from the database on a worker
 * thread, 500 ms after the form loads, and again before a report load if that first attempt did
 * not finish. Each load cancels the previous one, disables the filter controls, shows an overlay
 * on the grid, and re-enables the controls when it ends. Cost and profit columns are hidden unless
 * the permission service allows them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using DevExpress.UserSkins;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraSplashScreen;

namespace RalveDor.AppReports.Operations
{
    public partial class RptOpsInvoicesRegister : XtraForm
    {
        /// <summary>
        /// Hold the lookup tables that LoadLookupsCoreAsync copies in from its worker thread; the
        /// UI lookups bind to these instances.
        /// </summary>
        private Account xAccount = new Account();
        private User xUser = new User();
        private Stores xStores = new Stores();

        /// <summary>
        /// Replaced on every LoadDataAsync call after the previous one is cancelled, and cancelled
        /// again when the form closes.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay shown over the grid only while a report load runs; cleared in that load's
        /// finally block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Non-null only while a lookup load is in flight, so a second caller can await the same
        /// work instead of starting another.
        /// </summary>
        private Task _lookupsLoadingTask;
        /// <summary>
        /// Set only after all three lookups were bound without an exception; until then each
        /// LoadLookupsAsync call tries again.
        /// </summary>
        private bool _lookupsLoaded;

        /// <summary>
        /// Only work that needs no database runs here; the account, user and store lookups are
        /// filled later from the Load handler or the first report load.
        /// </summary>
        public RptOpsInvoicesRegister()
        {
            InitializeComponent();
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            CreateGrid();
            CreateLookUpsType();
            CreateLookUpsPayType();
        }

        /// <summary>
        /// Fills the operation type lookup from the fixed IDs 0 to 7, taking each display name from
        /// ReportFormatHelper. Leaving it empty sends a null type, which the repository receives as
        /// no type filter.
        /// </summary>
        private void CreateLookUpsType()
        {
            LkpType.Properties.DataSource = new List<ClsStatic.ValueAndID>()
            {
                new ClsStatic.ValueAndID(){ID = 0, Name = ReportFormatHelper.GetInvoiceTypeName(0, null)},
                new ClsStatic.ValueAndID(){ID = 1, Name = ReportFormatHelper.GetInvoiceTypeName(1, null)},
                new ClsStatic.ValueAndID(){ID = 2, Name = ReportFormatHelper.GetInvoiceTypeName(2, null)},
                new ClsStatic.ValueAndID(){ID = 3, Name = ReportFormatHelper.GetInvoiceTypeName(3, null)},
                new ClsStatic.ValueAndID(){ID = 4, Name = ReportFormatHelper.GetInvoiceTypeName(4, null)},
                new ClsStatic.ValueAndID(){ID = 5, Name = ReportFormatHelper.GetInvoiceTypeName(5, null)},
                new ClsStatic.ValueAndID(){ID = 6, Name = ReportFormatHelper.GetInvoiceTypeName(6, null)},
                new ClsStatic.ValueAndID(){ID = 7, Name = ReportFormatHelper.GetInvoiceTypeName(7, null)},
            };
            LkpType.Properties.DisplayMember = "Name";
            LkpType.Properties.ValueMember = "ID";
            LkpType.Properties.ShowFooter = false;
            // Column setup, null text and the StartsWith filter are applied only when the lookup
            // has a popup view.
            var gridType = LkpType.Properties.View;
            if (gridType != null)
            {
                // Columns are built from the ValueAndID list, so ID and Name exist here; the null
                // checks guard against that list changing.
                gridType.PopulateColumns(LkpType.Properties.DataSource);
                if (gridType.Columns["ID"] != null)
                {
                    gridType.Columns["ID"].Visible = false;
                }

                if (gridType.Columns["Name"] != null)
                {
                    gridType.Columns["Name"].Caption = "نوع العملية";
                }

                gridType.OptionsView.ShowColumnHeaders = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(gridType, "Type lookup", 50);
                LkpType.Properties.NullText = "الكل";
                LkpType.Properties.TextEditStyle = TextEditStyles.Standard;
                LkpType.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            }
        }

        /// <summary>
        /// Same pattern as the type lookup, with the fixed payment type IDs 0 to 5.
        /// </summary>
        private void CreateLookUpsPayType()
        {
            LkpPayType.Properties.DataSource = new List<ClsStatic.ValueAndID>()
            {
                new ClsStatic.ValueAndID(){ID = 0, Name = ReportFormatHelper.GetPayTypeName(0, null)},
                new ClsStatic.ValueAndID(){ID = 1, Name = ReportFormatHelper.GetPayTypeName(1, null)},
                new ClsStatic.ValueAndID(){ID = 2, Name = ReportFormatHelper.GetPayTypeName(2, null)},
                new ClsStatic.ValueAndID(){ID = 3, Name = ReportFormatHelper.GetPayTypeName(3, null)},
                new ClsStatic.ValueAndID(){ID = 4, Name = ReportFormatHelper.GetPayTypeName(4, null)},
                new ClsStatic.ValueAndID(){ID = 5, Name = ReportFormatHelper.GetPayTypeName(5, null)},
            };
            LkpPayType.Properties.DisplayMember = "Name";
            LkpPayType.Properties.ValueMember = "ID";
            LkpPayType.Properties.ShowFooter = false;
            var gridPay = LkpPayType.Properties.View;
            if (gridPay != null)
            {
                gridPay.PopulateColumns(LkpPayType.Properties.DataSource);
                if (gridPay.Columns["ID"] != null)
                {
                    gridPay.Columns["ID"].Visible = false;
                }

                if (gridPay.Columns["Name"] != null)
                {
                    gridPay.Columns["Name"].Caption = "طريقة الدفع";
                }

                gridPay.OptionsView.ShowColumnHeaders = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(gridPay, "Pay type lookup", 50);
                LkpPayType.Properties.NullText = "الكل";
                LkpPayType.Properties.TextEditStyle = TextEditStyles.Standard;
                LkpPayType.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            }
        }

        /// <summary>
        /// Binds the account lookup to the table that LoadLookupsCoreAsync stored in xAccount, so
        /// it must run after that assignment. Null input is allowed so an empty selection means
        /// every account.
        /// </summary>
        private void CreateLookUpsAcc()
        {
            LkpAcc.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpAcc.Properties.NullText = "الكل";
            LkpAcc.Properties.NullValuePrompt = "الكل";
            LkpAcc.Properties.ValidateOnEnterKey = true;
            LkpAcc.Properties.BestFitMode = BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.ImmediatePopup = true;
            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc;

            // Runs before the display and value members are set and the columns are generated, so
            // the settings below are applied on top of what it sets.
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);

            LkpAcc.Properties.DisplayMember = "Ac_Name";
            LkpAcc.Properties.ValueMember = "Ac_ID";
            // Columns come from whatever the account table returns; each caption or hide below
            // checks the column exists first, so a table without one of these fields is left
            // alone.
            LkpAcc.Properties.PopulateViewColumns();

            var view = LkpAcc.Properties.View;
            if (view != null)
            {
                if (view.Columns["Ac_ID"] != null) view.Columns["Ac_ID"].Visible = false;
                if (view.Columns["Ac_Code"] != null) view.Columns["Ac_Code"].Caption = "كود";
                if (view.Columns["Ac_Name"] != null) view.Columns["Ac_Name"].Caption = "إسم الحساب";
                if (view.Columns["Ac_Limit"] != null) view.Columns["Ac_Limit"].Caption = "حد.ص";
                if (view.Columns["Ac_Balance"] != null) view.Columns["Ac_Balance"].Caption = "رصيد الحساب";
                if (view.Columns["Ac_Credit"] != null) view.Columns["Ac_Credit"].Caption = "حد.د";
                if (view.Columns["Ac_Mobile"] != null) view.Columns["Ac_Mobile"].Visible = false;
                if (view.Columns["Ac_Email"] != null) view.Columns["Ac_Email"].Visible = false;
                if (view.Columns["Co_Address"] != null) view.Columns["Co_Address"].Visible = false;
                if (view.Columns["IsMain"] != null) view.Columns["IsMain"].Visible = false;
                if (view.Columns["Ac_Name2"] != null) view.Columns["Ac_Name2"].Visible = false;
            }

            LkpAcc.Properties.TextEditStyle = TextEditStyles.Standard;
        }

        /// <summary>
        /// Binds a lookup to a DataTable with null input allowed and a StartsWith filter. When
        /// defaultColumn names a column in the table, the first row whose value is not "*" and
        /// whose default flag is true becomes the selected value. For example, with store rows (ID
        /// 1, IsMain false) and (ID 2, IsMain true), EditValue becomes 2.
        /// </summary>
        public void InitializeLkp(GridLookUpEdit lkp, DataTable dataSource, string displayMember, string valueMember,
            string defaultColumn = null)
        {
            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.NullText = "الكل";
            lkp.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            lkp.Properties.TextEditStyle = TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            // Skipped when no default column is given or the table lacks it, so the user lookup
            // starts with no selection.
            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
            {
                foreach (DataRow row in dataSource.Rows)
                {
                    if (row[valueMember].ToString() != "*" &&
                        Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        break;
                    }
                }
            }

            var view = lkp.Properties.View;
            if (view != null)
            {
                // Clearing first drops columns left from an earlier binding before regenerating
                // them from the new table.
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);

                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsBehavior.Editable = false;

                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;

                // The default flag column is only a marker for the preselection above, so it is
                // hidden from the popup.
                if (!string.IsNullOrEmpty(defaultColumn) && view.Columns[defaultColumn] != null)
                    view.Columns[defaultColumn].Visible = false;

                // Captions are matched by field name ignoring case, so "ID" and "id" both get the
                // same header; fields not listed keep their generated captions.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ID", "الرقم" },
                    { "user_Name", "الإسم" },
                    { "Username", "إسم المستخدم" },
                    { "Shop_Name", "المستودع" }
                };

                foreach (DevExpress.XtraGrid.Columns.GridColumn col in view.Columns)
                {
                    if (headers.TryGetValue(col.FieldName, out var header))
                        col.Caption = header;
                }

                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "Invoice register lookup", 80);
            }
        }

        /// <summary>
        /// Defines the report columns once, in a fixed order, with no data source yet;
        /// LoadDataAsync later binds a DataTable whose column names must match these field names
        /// for values to show.
        /// </summary>
        private void CreateGrid()
        {
            var view = Gc.MainView as GridView;
            if (view == null) return;

            view.BeginUpdate();
            view.Columns.Clear();
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new Font(view.Appearance.HeaderPanel.Font, FontStyle.Bold);

            // Unbound row number column, filled by the handler below rather than from the data.
            GridColumn cIdx = view.Columns.AddVisible("Index", "ت");
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;

            view.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == cIdx && e.IsGetData)
                {
                    // Uses the row's position in the bound list plus one, so the first data row
                    // shows 1 and the third shows 3, whatever sort order the grid displays.
                    e.Value = e.ListSourceRowIndex + 1;
                }
            };

            view.Columns.AddVisible("In_Num", "رقم الفاتورة").DisplayFormat.FormatString = "N0";
            view.Columns["In_Num"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;

            view.Columns.AddVisible("In_Date", "تاريخ الفاتورة");
            view.Columns.AddVisible("In_TypeName", "نوع العملية");
            view.Columns.AddVisible("Pay_TypeName", "طريقة الدفع");
            view.Columns.AddVisible("Ac_Name", "الحساب");
            view.Columns.AddVisible("Shop_Name", "المستودع");
            view.Columns.AddVisible("user_Name", "الموظف");
            view.Columns.AddVisible("In_Note", "ملاحظات");
            view.Columns.AddVisible("In_BillQty", "الكمية");
            view.Columns.AddVisible("In_BillTotal", "الإجمالي قبل الحسم");
            view.Columns.AddVisible("Total_Cost", "التكلفة");
            view.Columns.AddVisible("InvoiceProfit", "الربح");
            view.Columns.AddVisible("In_Additional", "التكاليف الإضافية");
            view.Columns.AddVisible("In_PaymentReservation", "قيمة العربون");

            // Fields in this array get the shared money format; the others in the loop below use
            // two decimals.
            var money = new[]
            {
                "In_BillTotal",
                "Total_Cost",
                "InvoiceProfit",
                "In_Additional",
                "In_PaymentReservation"
            };

            // Quantity and all money fields are right-aligned and numeric. In_BillQty is not in
            // the money array, so it is the only one formatted "n2".
            foreach (var fieldName in new[]
                     {
                         "In_BillQty",
                         "In_BillTotal",
                         "Total_Cost",
                         "InvoiceProfit",
                         "In_Additional",
                         "In_PaymentReservation"
                     })
            {
                var column = view.Columns[fieldName];
                column.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                column.DisplayFormat.FormatString = Array.IndexOf(money, fieldName) >= 0
                    ? MelroliaMoneyPrint.BaseColumnFormat
                    : "n2";
                column.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }

            // Footer sums exist only for quantity, total, cost and profit; additional costs and
            // deposit are formatted as money but not summed.
            AddSummary("In_BillQty", "n2");
            AddSummary("In_BillTotal", MelroliaMoneyPrint.BaseColumnFormat);
            AddSummary("Total_Cost", MelroliaMoneyPrint.BaseColumnFormat);
            AddSummary("InvoiceProfit", MelroliaMoneyPrint.BaseColumnFormat);
            // Runs after the summaries are attached, so hidden columns keep their summary items
            // but are not shown.
            ApplyCostProfitVisibility(view);
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, "Invoice register", 80);
            view.EndUpdate();

            // Replaces any summary on the column with one Sum item; the summed field defaults to
            // the column's own field when no other name is passed.
            void AddSummary(string fieldName, string format, string summaryFieldName = null)
            {
                var col = view.Columns[fieldName];
                col.Summary.Clear();
                col.Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum,
                    summaryFieldName ?? fieldName, MelroliaMoneyPrint.SummaryFormat(format)));
            }
        }

        /// <summary>
        /// Hides the cost and profit columns, also from the customization form, unless the report permission allows them.
        /// </summary>
        private static void ApplyCostProfitVisibility(GridView view)
        {
            // Both flags start false, so if the permission lookup throws, is logged and gives
            // nothing, cost and profit stay hidden.
            var canSeeCost = false;
            var canSeeProfit = false;
            try
            {
                var permission = PermissionService.For(nameof(RptOpsInvoicesRegister));
                canSeeCost = permission != null && permission.CanViewCost;
                canSeeProfit = permission != null && permission.CanViewProfit;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "تعذر قراءة صلاحيات التكلفة والربح في تقرير تسجيل الفواتير",
                    nameof(RptOpsInvoicesRegister),
                    handlingAction: "invoices_register.cost_permission",
                    severity: MelroliaErrorSeverity.Error);
            }

            SetInternalColumn(view.Columns["Total_Cost"], canSeeCost);
            // Profit is shown only when both cost and profit are allowed; a user with profit
            // rights but no cost rights still loses the profit column.
            SetInternalColumn(view.Columns["InvoiceProfit"], canSeeCost && canSeeProfit);
        }

        /// <summary>
        /// Only ever hides; a permitted column is left as it was, and a missing column is ignored.
        /// </summary>
        private static void SetInternalColumn(GridColumn column, bool visible)
        {
            if (column == null || visible)
                return;

            column.Visible = false;
            // Also removes the column from the customization form so the user cannot drag it back
            // into view.
            column.OptionsColumn.ShowInCustomizationForm = false;
        }

        /// <summary>
        /// Keeps lookup loading to one run at a time. After a success it returns at once; while a
        /// run is in flight, later callers await that same task, so their own showErrors value is
        /// ignored. The task field is cleared in finally, so a failed run can be retried by the
        /// next call.
        /// </summary>
        private async Task LoadLookupsAsync(bool showErrors)
        {
            if (_lookupsLoaded)
                return;

            if (_lookupsLoadingTask != null)
            {
                await _lookupsLoadingTask.ConfigureAwait(true);
                return;
            }

            _lookupsLoadingTask = LoadLookupsCoreAsync(showErrors);
            try
            {
                await _lookupsLoadingTask.ConfigureAwait(true);
            }
            finally
            {
                _lookupsLoadingTask = null;
            }
        }

        /// <summary>
        /// Reads all three lookups on a worker thread and binds them back on the UI thread.
        /// Selections made before the reload are captured first and put back afterwards, because
        /// rebinding replaces the data sources and the store lookup can set its own default.
        /// </summary>
        private async Task LoadLookupsCoreAsync(bool showErrors)
        {
            var accountChoice = LkpAcc.EditValue;
            var userChoice = LkpUser.EditValue;
            var storeChoice = LkpStore.EditValue;

            try
            {
                // New Account, User and Stores instances are used on the worker thread so the
                // fields bound to the UI are not touched off the UI thread; each table is copied,
                // and a missing one becomes an empty table.
                var lookups = await Task.Run(() =>
                {
                    var account = new Account();
                    account.Data_Get_LkpAcc_SubAccounts(null, false, false);

                    var user = new User();
                    user.Data_Get_Lkp();

                    var store = new Stores();
                    store.Data_Get_Lkp();

                    return new LookupData
                    {
                        Accounts = account.Dt_Get_LkpAcc == null ? new DataTable() : account.Dt_Get_LkpAcc.Copy(),
                        Users = user.Dt_Get_Lkp == null ? new DataTable() : user.Dt_Get_Lkp.Copy(),
                        Stores = store.Dt_Get_Lkp == null ? new DataTable() : store.Dt_Get_Lkp.Copy()
                    };
                }).ConfigureAwait(true);

                xAccount.Dt_Get_LkpAcc = lookups.Accounts ?? new DataTable();
                xUser.Dt_Get_Lkp = lookups.Users ?? new DataTable();
                xStores.Dt_Get_Lkp = lookups.Stores ?? new DataTable();

                CreateLookUpsAcc();
                InitializeLkp(LkpUser, xUser.Dt_Get_Lkp, "user_Name", "ID");
                InitializeLkp(LkpStore, xStores.Dt_Get_Lkp, "Shop_Name", "ID", "IsMain");

                // Restoring after InitializeLkp means a store the user already chose wins over the
                // IsMain default; a null or DBNull choice leaves the default in place.
                SetLookupEditValue(LkpAcc, accountChoice);
                SetLookupEditValue(LkpUser, userChoice);
                SetLookupEditValue(LkpStore, storeChoice);

                _lookupsLoaded = true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "تعذر تحميل قوائم تقرير تسجيل الفواتير",
                    Name,
                    handlingAction: "invoices_register.lookups",
                    severity: MelroliaErrorSeverity.Error);

                // The delayed call from the Load handler passes false, so a background failure is
                // only logged; a report load passes true and also shows a message.
                if (showErrors)
                {
                    MessageBox.Show("تعذر تحميل قوائم تقرير تسجيل الفواتير", "خطأ",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Null and DBNull are skipped so a missing earlier choice never clears a value set during
        /// binding.
        /// </summary>
        private static void SetLookupEditValue(GridLookUpEdit lookup, object value)
        {
            if (lookup == null || value == null || value == DBNull.Value)
                return;

            lookup.EditValue = value;
        }

        /// <summary>
        /// Loads the report for the chosen filters. The date check runs before anything else,
        /// lookups are ensured next, and then the query runs on a worker thread under a fresh
        /// cancellation token.
        /// </summary>
        private async Task LoadDataAsync()
        {
            // Cancelling the previous token stops a query that has not started yet, and the
            // OperationCanceledException catch below drops its result.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Only the date part is used, so a range from a day to the same day is valid and
            // passes the check below.
            var d1 = TxtDateFrom.DateTime.Date;
            var d2 = TxtDateTo.DateTime.Date;

            if (d2 < d1)
            {
                MessageBox.Show("تاريخ من لا يمكن أن يكون بعد تاريخ إلى", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            await LoadLookupsAsync(true);

            // An empty lookup gives null, which is passed to the repository for that filter.
            int? invoiceType = LkpType.EditValue as int?;
            int? payType = LkpPayType.EditValue as int?;
            int? userId = LkpUser.EditValue as int?;
            int? storeId = LkpStore.EditValue as int?;
            int? accountId = LkpAcc.EditValue as int?;

            // The argument is the enabled state, so false disables the filter controls and buttons
            // for the duration of the load.
            SetBusy(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                var repo = new OpsInventoryReports();

                var dt = await Task.Run(() =>
                {
                    // The token is checked only before the query starts; a query already running
                    // is not interrupted.
                    ct.ThrowIfCancellationRequested();

                    return repo.GetInvoicesRegister(
                        d1, d2,
                        invoiceType,
                        payType,
                        userId,
                        storeId,
                        accountId);
                }, ct);

                // Wrapping the rebind in Begin and EndDataUpdate makes the grid refresh once after
                // the new table and column widths are set.
                Gv.BeginDataUpdate();
                Gc.DataSource = dt;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(Gv, "Invoice register", 100);
                Gv.EndDataUpdate();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    "تعذر تحميل تقرير تسجيل الفواتير",
                    Name,
                    handlingAction: "invoices_register.load",
                    severity: MelroliaErrorSeverity.Error);

                MessageBox.Show("تعذر تحميل البيانات", "تقرير سجل الفواتير",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);

                _overlay = null;
                SetBusy(true);
            }
        }

        /// <summary>
        /// BtnExport is not in this list, so it stays enabled during a load.
        /// </summary>
        private void SetBusy(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpType.Enabled = enabled;
            LkpPayType.Enabled = enabled;
            LkpUser.Enabled = enabled;
            LkpStore.Enabled = enabled;
            LkpAcc.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// async void because it is an event handler; the try block keeps any exception that
        /// escapes LoadDataAsync from reaching the message loop unhandled and reports it instead.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    "invoices_register.button",
                    Name,
                    "تعذر تنفيذ الأمر في تقرير تسجيل الفواتير");
            }
        }

        /// <summary>
        /// Builds the filter line for printed and exported output from the editors' current text,
        /// skipping blank ones and joining the rest with " | ".
        /// </summary>
        private string BuildReportParametersText()
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(LkpType.Text)) parts.Add("نوع العملية: " + LkpType.Text);
            if (!string.IsNullOrWhiteSpace(LkpPayType.Text)) parts.Add("طريقة الدفع: " + LkpPayType.Text);
            if (!string.IsNullOrWhiteSpace(LkpUser.Text)) parts.Add("الموظف: " + LkpUser.Text);
            if (!string.IsNullOrWhiteSpace(LkpStore.Text)) parts.Add("المستودع: " + LkpStore.Text);
            if (!string.IsNullOrWhiteSpace(LkpAcc.Text)) parts.Add("الحساب: " + LkpAcc.Text);
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Prints the rows and columns currently in the grid, with the date range taken again from
        /// the editors, so it reflects the last loaded data only if the filters have not changed
        /// since.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.PrintFromGrid(this, Gc, nameof(RptOpsInvoicesRegister), "سجل الفواتير",
                BuildReportParametersText(),
                TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date,
                true, null, null, null, null);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.ExportPdfFromGrid(this, Gc, nameof(RptOpsInvoicesRegister), "سجل الفواتير",
                BuildReportParametersText(),
                TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date,
                true, null, null, null, null, null);
        }

        /// <summary>
        /// Cancels a pending report load so its result is not applied after closing starts.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        private void RptOpsInvoicesRegister_Load(object sender, EventArgs e)
        {
            // Lookup loading is deferred 500 ms and not awaited; failures stay silent here, and
            // the next report load tries again with errors shown.
            MelroliaUiPerformanceHelper.RunDelayed(this, "RptOpsInvoicesRegister.AutoLoad", () =>
            {
                _ = LoadLookupsAsync(false);
            }, delayMs: 500);
        }

        private void LkpAcc_KeyDown(object sender, KeyEventArgs e)
        {
            // Backspace or Delete clears the account choice to null, meaning all accounts, and
            // marks the key handled so the editor does not process it as well.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpAcc.EditValue = null; e.Handled = true;
            }
        }

        /// <summary>
        /// Carries the three copied tables from the worker thread back to LoadLookupsCoreAsync.
        /// </summary>
        private sealed class LookupData
        {
            public DataTable Accounts { get; set; }
            public DataTable Users { get; set; }
            public DataTable Stores { get; set; }
        }
    }
}
