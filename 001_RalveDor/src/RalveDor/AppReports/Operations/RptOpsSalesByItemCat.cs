/*
 * Filters sales by a day range and optional store, category and user, loads the rows into a
 * read-only grid on a worker thread, and feeds the shown rows with a filter line to print and PDF
 * export. The constructor builds the grid columns once, OnLoad then fills the three lookups, and
 * each load replaces the grid's DataSource. _cts and _overlay are shared between one load and the
 * next; cost and profit columns are hidden when the permission check does not allow them, and the
 * profit column drives red row styling only while it stays visible.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraSplashScreen;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Operations
{
    public partial class RptOpsSalesByItemCat : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Replaced on every load after the previous one is cancelled; its token is only checked
        /// once, before the repository call starts, so a running query is not interrupted.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Handle of the overlay covering Gc during a load; closed and reset to null in the load's
        /// finally block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// These three objects fill their lookup tables in OnLoad, and those tables become the
        /// lookup data sources.
        /// </summary>
        private Stores xStores = new Stores();
        private User xUser = new User();
        private Item xItem = new Item();

        public RptOpsSalesByItemCat()
        {
            // ConfigureGrid needs Gc.MainView, so it must run after InitializeComponent has
            // created the grid and view.
            InitializeComponent();
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);
            ConfigureGrid();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // The Data_Get_* calls must come first, because the next three lines read the tables
            // they fill.
            xUser.Data_Get_Lkp();
            xStores.Data_Get_Lkp();
            xItem.Data_Get_LkpCat();

            InitializeLkp(LkpUser, xUser.Dt_Get_Lkp, UiStrings.User_Name(), UiStrings.User_pk());
            // Store_is_Main is passed as the default column, so the first row flagged true (and
            // not the All_str value) is preselected.
            InitializeLkp(LkpStore, xStores.Dt_Get_Lkp, UiStrings.Store_Name(), UiStrings.Store_pk(), UiStrings.Store_is_Main());
            InitializeLkp(LkpCategory, xItem.Dt_Categories, UiStrings.CategoryName(), UiStrings.CategoryId());
        }

        private async Task ButtonLoadAsync()
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Time parts are dropped so only calendar days are compared; equal days pass, and a To
            // day one day before the From day stops here before any control is disabled.
            DateTime d1 = TxtDateFrom.DateTime.Date;
            DateTime d2 = TxtDateTo.DateTime.Date;
            if (d2 < d1)
            {
                MessageBox.Show(UiStrings.msg_WrongDate(), UiStrings.msgCaptionValidation(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An EditValue that is null or not a boxed int gives null; the category lookup starts
            // from the designer's decimal zero, which also gives null until a row is picked.
            int? storeId = LkpStore.EditValue as int?;
            int? categoryId = LkpCategory.EditValue as int?;
            int? userId = LkpUser.EditValue as int?;
            SetUiEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                var repo = new OpsInventoryReports();
                // Task.Run with the token will not start the work if the token is already
                // cancelled; ConfigureAwait(true) brings the rest back to the UI thread, which the
                // grid and message boxes need.
                DataTable dt = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return repo.GetSalesByItemCat(d1, d2, storeId: storeId, categoryId: categoryId, userId: userId);
                }, ct).ConfigureAwait(true);
                // Clearing DataSource here keeps rows from an earlier load from staying on screen
                // and going to print or export.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show(UiStrings.Msg_DataNotFound(), UiStrings.Msg_Notify(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                }
                else
                {
                    GridView gv = (GridView)Gc.MainView;
                    // Binding and best-fit sit inside BeginDataUpdate/EndDataUpdate so the view
                    // refreshes once for the new table.
                    gv.BeginDataUpdate();
                    Gc.DataSource = dt;
                    MelroliaUiPerformanceHelper.SafeBestFitColumns(gv, UiStrings.MainGridContext(), 100);
                    gv.EndDataUpdate();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.Error_Device_Cost(), UiStrings.RptOpsSalesByItemCat(),
                    handlingAction: UiStrings.Err_load_report_data(), severity: MelroliaErrorSeverity.Error);
                MessageBox.Show(UiStrings.ErrLoadData(), UiStrings.Msg_msgErr(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, no data, cancellation and error alike, so the overlay is closed
                // and the editors are enabled again.
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUiEnabled(true);
            }
        }
        /// <summary>
        /// Toggles the load and print buttons and the five filter editors together while a load
        /// runs.
        /// </summary>
        private void SetUiEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            LkpStore.Enabled = enabled;
            LkpUser.Enabled = enabled;
            LkpCategory.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        /// <summary>
        /// Catches what ButtonLoadAsync throws outside its own try block, such as from the
        /// validation message or the overlay call, since an exception escaping an async void
        /// handler is not caught by its caller.
        /// </summary>
        private async void ButtonLoad(object sender, EventArgs e)
        {
            try
            {
                await ButtonLoadAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.UiErrorCode(), UiStrings.RptOpsSalesByItemCat());
            }
        }
        /// <summary>
        /// Reads the lookups' shown text, not their values; empty ones are skipped, so a store and
        /// a user with no category give two parts joined by one separator, and nothing chosen gives
        /// an empty string.
        /// </summary>
        private string BuildFilterText()
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(LkpStore.Text)) parts.Add(UiStrings.StoreFilterPrefix() + LkpStore.Text);
            if (!string.IsNullOrWhiteSpace(LkpCategory.Text)) parts.Add(UiStrings.CategoryFilterPrefix() + LkpCategory.Text);
            if (!string.IsNullOrWhiteSpace(LkpUser.Text)) parts.Add(UiStrings.UserFilterPrefix() + LkpUser.Text);
            return string.Join(UiStrings.FilterSeparator(), parts);
        }

        private void ButtonPrint(object sender, EventArgs e)
        {
            // Dates and filter text are read from the editors at click time, not saved with the
            // last load.
            UnifiedGridReportHelper.PrintFromGrid(this, Gc, UiStrings.RptOpsSalesByItemCat(), UiStrings.ReportTitle(),
                BuildFilterText(), TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date);
        }

        private void ButtonExport(object sender, EventArgs e)
        {
            UnifiedGridReportHelper.ExportPdfFromGrid(this, Gc, UiStrings.RptOpsSalesByItemCat(), UiStrings.ReportTitle(),
                BuildFilterText(), TxtDateFrom.DateTime.Date, TxtDateTo.DateTime.Date);
        }

        private void ButtonExit(object sender, EventArgs e) { Close(); }

        /// <summary>
        /// Columns are bound by field name, so a column gets values only when the DataTable from
        /// GetSalesByItemCat has a column with that name.
        /// </summary>
        private void ConfigureGrid()
        {
            var view = Gc.MainView as GridView;
            if (view == null) return;
            view.BeginUpdate();
            view.Columns.Clear();
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowFooter = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.Font = new Font(view.Appearance.HeaderPanel.Font, FontStyle.Bold);

            // Unbound row counter filled by the handler below with ListSourceRowIndex + 1, the
            // row's position in the DataTable; after sorting, the first DataTable row still shows
            // 1 wherever it lands.
            var cIdx = view.Columns.AddVisible(UiStrings.RowNumberField(), UiStrings.NoHeader());
            cIdx.UnboundType = UnboundColumnType.Integer; cIdx.VisibleIndex = 0; cIdx.Width = 50;
            view.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == cIdx && e.IsGetData) e.Value = e.ListSourceRowIndex + 1;
            };

            view.Columns.AddVisible(UiStrings.ItemCodeField(), UiStrings.ItemCodeCaption()).Width = 220;
            view.Columns.AddVisible(UiStrings.ItemNameField(), UiStrings.ItemNameCaption()).Width = 70;
            view.Columns.AddVisible(UiStrings.ItemUnitField(), UiStrings.ItemUnitCaption()).Width = 130;
            view.Columns.AddVisible(UiStrings.CategoryName(), UiStrings.CategoryCaption()).Width = 140;
            view.Columns.AddVisible(UiStrings.Store_Name(), UiStrings.StoreCaption()).Width = 130;
            view.Columns.AddVisible(UiStrings.QtyField(), UiStrings.QtyCaption());
            view.Columns.AddVisible(UiStrings.SalesAmountField(), UiStrings.SalesAmountCaption());
            view.Columns.AddVisible(UiStrings.CostField(), UiStrings.CostCaption());
            view.Columns.AddVisible(UiStrings.ProfitField(), UiStrings.ProfitCaption());
            view.Columns.AddVisible(UiStrings.MarginField(), UiStrings.MarginCaption());

            // Margin gets the amount format too; each call also resets width, 90 for quantity and
            // 120 for the rest.
            FormatNumericColumn(UiStrings.QtyField(), UiStrings.QtyFormat(), HorzAlignment.Far);
            FormatNumericColumn(UiStrings.SalesAmountField(), UiStrings.AmountFormat(), HorzAlignment.Far);
            FormatNumericColumn(UiStrings.CostField(), UiStrings.AmountFormat(), HorzAlignment.Far);
            FormatNumericColumn(UiStrings.ProfitField(), UiStrings.AmountFormat(), HorzAlignment.Far);
            FormatNumericColumn(UiStrings.MarginField(), UiStrings.AmountFormat(), HorzAlignment.Far);

            // Quantity uses its own format string, while the money columns go through
            // MelroliaMoneyPrint. Margin gets no footer total.
            view.Columns[UiStrings.QtyField()].Summary.Clear(); view.Columns[UiStrings.QtyField()].Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, UiStrings.QtyField(), UiStrings.QtySummaryFormat()));
            SetColumnSummary(UiStrings.SalesAmountField(), UiStrings.AmountSummaryFormat()); SetColumnSummary(UiStrings.CostField(), UiStrings.AmountSummaryFormat()); SetColumnSummary(UiStrings.ProfitField(), UiStrings.AmountSummaryFormat());
            // Runs after all columns exist, so the cost and profit lookups find their columns.
            ApplyCostAndProfitPermissions(view);
            // Removing before adding keeps one subscription if ConfigureGrid runs more than once.
            view.RowStyle -= OnRowStyle;
            view.RowStyle += OnRowStyle;
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.MainGridContext(), 100);
            view.EndUpdate();

            // A field with no column is skipped; a null alignment leaves the cell alignment
            // unchanged.
            void FormatNumericColumn(string n, string f = "n2", HorzAlignment? a = HorzAlignment.Far)
            {
                GridColumn c = view.Columns[n];
                if (c == null) return;
                c.DisplayFormat.FormatType = FormatType.Numeric;
                c.DisplayFormat.FormatString = f;
                if (a.HasValue) c.AppearanceCell.TextOptions.HAlignment = a.Value;
                c.Width = c.FieldName == UiStrings.QtyField() ? 90 : 120;
            }

            // Has no null check, so the field must already be a column of the view.
            void SetColumnSummary(string n, string f)
            {
                GridColumn c = view.Columns[n];
                c.Summary.Clear();
                c.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Sum, n, MelroliaMoneyPrint.SummaryFormat(f)));
            }
        }

        /// <summary>
        /// Both flags start false, so a null permission or an exception while checking hides cost
        /// and profit. Profit needs both rights: CanViewCost true with CanViewProfit false shows
        /// cost only, and CanViewCost false hides both.
        /// </summary>
        private static void ApplyCostAndProfitPermissions(GridView view)
        {
            bool showCost = false;
            bool showProfit = false;

            try
            {
                var permission = PermissionService.For(UiStrings.RptOpsSalesByItemCat());
                showCost = permission != null && permission.CanViewCost;
                showProfit = permission != null && permission.CanViewProfit;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    UiStrings.PermissionErrorCode(),
                    UiStrings.RptOpsSalesByItemCat(),
                    handlingAction: UiStrings.Err_permission_check(),
                    severity: MelroliaErrorSeverity.Error);
            }

            HideColumn(view.Columns[UiStrings.CostField()], showCost);
            HideColumn(view.Columns[UiStrings.ProfitField()], showCost && showProfit);
        }

        /// <summary>
        /// Only hides and never shows again; removing the column from the customization form stops
        /// the user from adding it back.
        /// </summary>
        private static void HideColumn(GridColumn column, bool allowed)
        {
            if (column == null) return;
            if (!allowed)
            {
                column.Visible = false;
                column.OptionsColumn.ShowInCustomizationForm = false;
            }
        }

        private void OnRowStyle(object sender, RowStyleEventArgs e)
        {
            var gv = sender as GridView;
            // Negative handles are group and other non-data rows, which have no profit value.
            if (e.RowHandle < 0) return;
            var col = gv?.Columns[UiStrings.ProfitField()];
            // With the profit column hidden no row is colored, so its styling cannot reveal a
            // negative profit.
            if (col == null || !col.Visible) return;
            object v = gv.GetRowCellValue(e.RowHandle, UiStrings.ProfitField());
            if (v == null || v == DBNull.Value) return;
            if (Convert.ToDecimal(v) < 0m)
            {
                e.Appearance.ForeColor = Color.Firebrick;
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                // HighPriority lets this row appearance win over the column cell appearances.
                e.HighPriority = true;
            }
        }
        /// <summary>
        /// Each call rebuilds the popup columns from the new data source, hides the key column and
        /// any default flag column, and renames only the user id, name and mobile fields, compared
        /// without case; other lookups keep field names as captions.
        /// </summary>
        public void InitializeLkp(DevExpress.XtraEditors.GridLookUpEdit lkp, DataTable dataSource, string displayMember, string valueMember, string defaultColumn = null)
        {
            lkp.Properties.DataSource = dataSource;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.NullText = UiStrings.EmptyValueText();
            lkp.Properties.AllowNullInput = DefaultBoolean.True;
            lkp.Properties.TextEditStyle = TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.StartsWith;
            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
            {
                foreach (DataRow row in dataSource.Rows)
                {
                    // Convert.ToBoolean throws on a DBNull flag, so the default column must hold
                    // values on every row it reaches.
                    if (row[valueMember].ToString() != UiStrings.All_str() && Convert.ToBoolean(row[defaultColumn]))
                    {
                        lkp.EditValue = row[valueMember];
                        break;
                    }
                }
            }
            var view = lkp.Properties.View;
            if (view != null)
            {
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);
                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsBehavior.Editable = false;
                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                if (!string.IsNullOrEmpty(defaultColumn) && view.Columns[defaultColumn] != null)
                    view.Columns[defaultColumn].Visible = false;
                var captionMap = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                {
                    { UiStrings.User_pk(),   UiStrings.UserIdCaption() },
                    { UiStrings.User_Name(), UiStrings.fullname() },
                    { UiStrings.User_mob(),  UiStrings.mobile() }
                };
                foreach (GridColumn col in view.Columns)
                {
                    if (captionMap.TryGetValue(col.FieldName, out string newCaption))
                        col.Caption = newCaption;
                }
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.LookupGridContext(), 80);
            }
        }
    }
}
