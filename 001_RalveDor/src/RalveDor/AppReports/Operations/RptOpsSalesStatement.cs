/*
 * Shows a filterable sales statement as a grid, with a totals panel and print and export actions.
 * The constructor builds the grid columns and sets the return and gift checkboxes, and the form's
 * Load event fills the filter lookups. OnLoadClick runs LoadAsync, which reads every filter on the
 * UI thread and runs GetSalesStatementEx on a worker thread. It then binds the returned DataTable
 * to Gc and passes the same table to RefreshSummary. Print and export read that bound table back
 * from Gc.DataSource, so they only have data after a load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppReports.Operations
{
    public class RptOpsSalesStatement : XtraForm
    {
        /// <summary>
        /// Token source for the load in progress; LoadAsync cancels the previous one and replaces
        /// it at the start of each run.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay handle shown over the grid while a load runs; it is set to null in LoadAsync's
        /// finally block once the overlay is closed.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;

        private IContainer components = null;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private GridControl Gc;
        private GridView Gv;
        private LayoutControlItem layoutControlItem7;
        private SimpleButton BtnPrint;
        private PanelControl PnlTop;
        private LayoutControl layoutControl2;
        private SimpleButton BtnLoad;
        private LayoutControlGroup layoutControlGroup2;
        private LayoutControlGroup layoutControlGroup3;
        private LayoutControlItem layoutControlItem12;
        private LayoutControlItem layoutControlItem15;
        private LayoutControlItem layoutControlItem1;
        private GridLookUpEdit LkpStore;
        private GridView gridView21;
        private LayoutControlItem layoutControlItem3;
        private GridLookUpEdit LkpCategory;
        private GridView gridLookUpEdit1View;
        private LayoutControlItem layoutControlItem10;
        private DateEdit TxtDateFrom;
        private DateEdit TxtDateTo;
        private LayoutControlItem layoutControlItem8;
        private LayoutControlItem layoutControlItem9;
        private GridLookUpEdit LkpUser;
        private GridView gridView11;
        private LayoutControlItem layoutControlItem2;
        private SimpleButton BtnExport;
        private LayoutControlItem layoutControlItem4;
        private GridLookUpEdit LkpAcc;
        private GridView gridLookUpEdit1View1;
        private TextEdit TxtSearch;
        private CheckEdit ChkIncludeReturns;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem layoutControlItem11;
        private GridLookUpEdit LkpPayType;
        private GridView gridView2;
        private LayoutControlItem layoutControlItem13;
        private CheckEdit ChkOnlyReturns;
        private LayoutControlItem layoutControlItem14;
        private CheckEdit ChkIncludeGifts;
        private LayoutControlItem layoutControlItem16;
        private LabelControl LblSumMargin;
        private LayoutControlItem layoutControlItem17;
        private LabelControl LblSumCost;
        private LabelControl LblSumNet;
        private LabelControl LblSumGifts;
        private LabelControl LblSumQty;
        private LabelControl LblCountInvoices;
        private LayoutControlItem layoutControlItem18;
        private LayoutControlItem layoutControlItem19;
        private LayoutControlItem layoutControlItem20;
        private LayoutControlItem layoutControlItem21;
        private LayoutControlItem layoutControlItem22;
        private LabelControl LblCountItems;
        private LayoutControlItem layoutControlItem23;
        private LayoutControlGroup LcgTotal;
        private LabelControl LblSumDiscount;
        private LabelControl LblSumReturns;
        private LabelControl LblSumSales;
        private LayoutControlItem layoutControlItem24;
        private LayoutControlItem layoutControlItem25;
        private LayoutControlItem layoutControlItem26;
        private SimpleButton btnToggleOptional;
        private LayoutControlItem layoutControlItem27;
        private LabelControl LblSumQtyReturn;
        private LayoutControlItem layoutControlItem28;
        private LabelControl LblSumQtySales;
        private LayoutControlItem layoutControlItem29;
        private SimpleButton BtnExportPdf;
        private LayoutControlItem layoutControlItem30;

        /// <summary>
        /// One print/export service used by both the print preview and the PDF branch of OnExport,
        /// so both get the same ReportContext and column list.
        /// </summary>
        private readonly StandardGridPrintExportService _printExport =
            new StandardGridPrintExportService();

        /// <summary>
        /// Lookup holders whose tables are filled in OnLoad and then handed to InitializeLkp and
        /// InitializeAccountLookup as data sources.
        /// </summary>
        Stores xStores = new Stores();
        User xUser = new User();
        Item xItem = new Item();
        Account xAccount = new Account();

        // ------------------------------------------------------------ //

        public RptOpsSalesStatement()
        {
            InitializeComponent();
            // Hides the layout item holding BtnExportPdf, so that button is never shown; PDF
            // output goes through OnExport instead.
            layoutControlItem30.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;

            // Sets the starting date range before the form is shown, so LoadAsync always reads a
            // from/to pair.
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);

            // افتراضياً نعرض الفواتير مع مرتجعاتها
            ChkIncludeReturns.Checked = true;
            ChkOnlyReturns.Checked = false;
            // Enforces the rule that "only returns" implies "include returns": checking it forces
            // the include box on and locks it, and unchecking only unlocks it without changing its
            // value.
            ChkOnlyReturns.CheckedChanged += (s, e) =>
            {
                if (ChkOnlyReturns.Checked)
                {
                    ChkIncludeReturns.Checked = true;
                    ChkIncludeReturns.Enabled = false;
                }
                else
                {
                    ChkIncludeReturns.Enabled = true;
                }
            };

            // الهدايا مشمولة افتراضياً
            if (ChkIncludeGifts != null)
                ChkIncludeGifts.Checked = true;

            // Columns are built before any data exists, so the grid layout is fixed before
            // LoadAsync assigns Gc.DataSource.
            BuildGrid();

            Load += OnLoad;
        }

        // ------------------------------------------------------------ //

        private void OnLoad(object sender, EventArgs e)
        {
            // Lookup tables are fetched on Load rather than in the constructor, so they are read
            // each time the form is loaded.
            xStores.Dt_Get_Lkp  = MelroliaLookupCacheService.GetStores(false);
            xUser.Data_Get_Lkp();
            xItem.Dt_Categories = MelroliaLookupCacheService.GetItemCategories(false);
            xAccount.Data_Get_LkpAcc_SubAccounts(null, false);

            // The account lookup is set up apart from the others because it needs the compact
            // helper and its own column captions.
            InitializeAccountLookup();

            // Only the store lookup gets the default-flag column, so it alone starts with a
            // preselected row; the other lookups start empty, which means no filter.
            InitializeLkp(LkpStore,      xStores.Dt_Get_Lkp, "Str_Name", UiStrings.StoreIdField(), UiStrings.DefaultFlagField());
            InitializeLkp(LkpUser,       xUser.Dt_Get_Lkp,   "User_Name", UiStrings.UserIdField());
            InitializeLkp(LkpCategory,   xItem.Dt_Categories,"Cat_Name", UiStrings.CategoryIdField());
            // The pay-type table is built locally each time, not fetched from a cache.
            InitializeLkp(LkpPayType,    BuildPayTypeTable(),"Pay_Name", UiStrings.PayTypeIdField());
        }

        /// <summary>
        /// Configures LkpAcc: binds the account table, sets display and value members, then builds
        /// the popup columns so specific ones can be hidden or given captions.
        /// </summary>
        private void InitializeAccountLookup()
        {
            LkpAcc.Properties.NullText = UiStrings.EmptyValueText();
            LkpAcc.Properties.ValidateOnEnterKey = true;
            LkpAcc.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpAcc.Properties.ImmediatePopup = true;
            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);
            LkpAcc.Properties.DisplayMember = "Acc_Name";
            LkpAcc.Properties.ValueMember  = UiStrings.AccountIdField();
            // Columns must be populated from the data source first; otherwise the Columns lookups
            // below would find nothing to hide or caption.
            LkpAcc.Properties.PopulateViewColumns();

            var view = LkpAcc.Properties.View;
            if (view != null)
            {
                // Every column access is null-checked because the account table is not guaranteed
                // to contain each field.
                if (view.Columns[UiStrings.AccountIdField()] != null) view.Columns[UiStrings.AccountIdField()].Visible = false;
                if (view.Columns["Par_Acc"] != null)  view.Columns["Par_Acc"].Visible = false;
                if (view.Columns[UiStrings.DefaultFlagField()] != null) view.Columns[UiStrings.DefaultFlagField()].Visible = false;
                if (view.Columns["Acc_Code"] != null) view.Columns["Acc_Code"].Caption = "الكود";
                if (view.Columns["Acc_Name"] != null) view.Columns["Acc_Name"].Caption = "الاسم";
                if (view.Columns[UiStrings.AccountTypeField()] != null) view.Columns[UiStrings.AccountTypeField()].Caption = "النوع";
                if (view.Columns["Bal_Led"] != null)  view.Columns["Bal_Led"].Caption = "الرصيد";
                if (view.Columns[UiStrings.AccountExtraColumnField()] != null) view.Columns[UiStrings.AccountExtraColumnField()].Caption = UiStrings.AccountExtraColumnCaption();
            }

            LkpAcc.Properties.TextEditStyle = TextEditStyles.Standard;
        }

        /// <summary>
        /// Builds the pay-type choices with a leading "all" row whose id is DBNull. Picking that
        /// row makes EditValue DBNull, which the "as int?" read in LoadAsync turns into null (no
        /// pay-type filter). The remaining rows pair codes 0 to 4 with their display names.
        /// </summary>
        private DataTable BuildPayTypeTable()
        {
            var dt = new DataTable();
            dt.Columns.Add(UiStrings.PayTypeIdField(), typeof(int));
            dt.Columns.Add("Pay_Name", typeof(string));
            dt.Rows.Add(DBNull.Value, "الكل");
            dt.Rows.Add(0, "نقداً");
            dt.Rows.Add(1, "آجل");
            dt.Rows.Add(2, "شبكة");
            dt.Rows.Add(3, "تحويل");
            dt.Rows.Add(4, "صافي");
            return dt;
        }

        // ------------------------------------------------------------ //
        // Async data loader
        // ------------------------------------------------------------ //

        private async Task LoadAsync()
        {
            // Cancels any earlier load's token before creating a fresh one; the captured ct is the
            // one checked inside Task.Run.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Only the date part is kept, so a time on either picker does not shift the range.
            var d1 = TxtDateFrom.DateTime.Date;
            var d2 = TxtDateTo.DateTime.Date;

            // An equal from/to date passes and loads a single day; only a reversed range is
            // rejected, before any control is disabled.
            if (d2 < d1)
            {
                MessageBox.Show("تاريخ النهاية يجب أن يكون أكبر من تاريخ البداية.", "تنبيه");
                return;
            }

            // Every filter is read here on the UI thread, because the worker lambda must not touch
            // controls. "as int?" gives null for anything that is not a boxed int, such as null,
            // DBNull or the decimal 0 that LkpCategory starts with. A null value means that filter
            // is not applied.
            int? storeId    = LkpStore.EditValue    as int?;
            int? accountId  = LkpAcc.EditValue      as int?;
            int? userId     = LkpUser.EditValue      as int?;
            int? payType    = LkpPayType.EditValue   as int?;
            int? categoryId = LkpCategory.EditValue  as int?;
            // Blank or whitespace-only search text becomes null; other text is sent trimmed.
            string txt = string.IsNullOrWhiteSpace(TxtSearch.Text)
                         ? null : TxtSearch.Text.Trim();
            bool includeRet = ChkIncludeReturns.Checked;
            bool onlyRet    = ChkOnlyReturns.Checked;
            // A missing gifts checkbox counts as "include gifts", matching the constructor's
            // default.
            bool includeGft = ChkIncludeGifts == null || ChkIncludeGifts.Checked;

            // Controls are disabled before the overlay appears, so filters cannot change and a
            // second load cannot start while this one runs.
            SetControlsEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                var repo = new OpsInventoryReports();
                // The query runs on the thread pool. Awaiting it from the UI thread resumes this
                // method on the UI thread, which is what allows the grid and labels to be updated
                // below.
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    // If a newer load cancelled this token before the worker started, this throws
                    // and the silent OperationCanceledException catch ends the run without binding
                    // stale data.
                    ct.ThrowIfCancellationRequested();
                    return repo.GetSalesStatementEx(
                        d1, d2, storeId, accountId, userId, payType,
                        categoryId, null, txt,
                        includeRet, onlyRet, includeGft);
                }, ct);

                var view = (GridView)Gc.MainView;
                // BeginDataUpdate and EndDataUpdate enclose the rebinding and column fitting, so
                // the view refreshes once instead of for each change.
                view.BeginDataUpdate();
                Gc.DataSource = result;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.GridBestFitKey(), 100);
                view.EndDataUpdate();

                // Totals are computed from the same table the grid now shows. A null or empty
                // result resets every total label to zero before the "no data" message appears.
                RefreshSummary(result);

                if (result == null || result.Rows.Count == 0)
                    MessageBox.Show("لا توجد بيانات ضمن الفلاتر المحددة.", "بيانات");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure is logged under the reporting category and shown as a generic
                // message; the grid keeps whatever it showed before.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "تعذر تحميل كشف المبيعات.", Name, null, UiStrings.LoadOperationName(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر تحميل كشف المبيعات، راجع البيانات أو التواصل مع الدعم الفني.", UiStrings.ReportTitle());
            }
            finally
            {
                // The finally block closes the overlay and re-enables controls whether the load
                // succeeded, failed or was cancelled.
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Enables or disables every filter and action control together.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            BtnLoad.Enabled        = enabled;
            BtnPrint.Enabled       = enabled;
            BtnExport.Enabled      = enabled;
            LkpStore.Enabled       = enabled;
            LkpUser.Enabled        = enabled;
            LkpCategory.Enabled    = enabled;
            LkpAcc.Enabled         = enabled;
            LkpPayType.Enabled     = enabled;
            TxtDateFrom.Enabled    = enabled;
            TxtDateTo.Enabled      = enabled;
            TxtSearch.Enabled      = enabled;
            // When re-enabling, the include-returns box stays locked while only-returns is
            // checked, so the rule set up in the constructor survives a load.
            ChkIncludeReturns.Enabled = enabled && !ChkOnlyReturns.Checked;
            ChkOnlyReturns.Enabled    = enabled;
            if (ChkIncludeGifts != null) ChkIncludeGifts.Enabled = enabled;
        }

        /// <summary>
        /// Click handler for BtnLoad. As an async void handler, it catches any exception that
        /// escapes LoadAsync, including those thrown before LoadAsync's own try block, and reports
        /// it.
        /// </summary>
        private async void OnLoadClick(object sender, EventArgs e)
        {
            try { await LoadAsync(); }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "RptOpsSalesStatement.Load", Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        // ------------------------------------------------------------ //
        // Print / Export
        // ------------------------------------------------------------ //

        private void OnPrint(object sender, EventArgs e)
        {
            try
            {
                // The bound table is fetched and given a Status_Text column if missing, because
                // the print column list always includes that field.
                var report = EnsureDisplayTableForPrint();
                _printExport.ShowPrintPreview(this, BuildReportContext(), report, BuildPrintColumns());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "تعذر طباعة كشف المبيعات.", Name, null, UiStrings.PrintOperationName(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر طباعة التقرير، راجع البيانات أو التواصل مع الدعم الفني.", UiStrings.PrintCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the DataTable bound to Gc, or null if nothing is bound or the source is not a
        /// DataTable. It adds an empty Status_Text column to the bound table itself when the query
        /// did not return one, so the grid sees the added column too.
        /// </summary>
        private DataTable EnsureDisplayTableForPrint()
        {
            if (!(Gc?.DataSource is DataTable source))
                return null;

            if (!source.Columns.Contains("Status_Text"))
                source.Columns.Add("Status_Text", typeof(string));

            return source;
        }

        /// <summary>
        /// Print header data. The dates come straight from the pickers, and the subtitle lists the
        /// active filters.
        /// </summary>
        private StandardGridPrintExportService.ReportContext BuildReportContext()
        {
            return new StandardGridPrintExportService.ReportContext
            {
                Code = Name,
                Title = UiStrings.ReportTitle(),
                SubTitle = BuildFiltersText(),
                DateFrom = TxtDateFrom.DateTime.Date,
                DateTo = TxtDateTo.DateTime.Date,
                PreferLandscape = true,
                FooterNote = UiStrings.ReportFooterNote()
            };
        }

        /// <summary>
        /// Defines the printed and PDF columns, a smaller set than the on-screen grid, in a fixed
        /// order. WidthWeight values are relative shares of the page width.
        /// </summary>
        private List<StandardGridPrintExportService.GridColumnDefinition> BuildPrintColumns()
        {
            // Chooses the quantity field the result actually contains, preferring QtyField and
            // falling back to QuantityField, the same fallback RefreshSummary uses. With no data
            // bound, the null table makes the comparison false, so QuantityField is used.
            string qtyField = EnsureDisplayTableForPrint()?.Columns.Contains(UiStrings.QtyField()) == true ? UiStrings.QtyField() : UiStrings.QuantityField();

            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.PrintRowNumberField(), Caption = UiStrings.NoHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.45f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Reg_Date",     Caption = "التاريخ",            DataType = StandardGridPrintExportService.ColumnDataType.Date,    WidthWeight = 0.80f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Reg_Code",     Caption = "رقم القيد",           DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 0.80f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Doc_Code",     Caption = "رقم الفاتورة",        DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 0.80f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Doc_Serial",   Caption = "سلسلة",              DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 0.80f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Acc_Name",     Caption = "الزبون",             DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 1.25f, Alignment = HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Str_Name",     Caption = "المخزن",             DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 0.70f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "User_Name",    Caption = "المستخدم",           DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 0.70f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.ItemCodeField(), Caption = UiStrings.DescriptionHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.40f, Alignment = HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.ItemNameField(), Caption = UiStrings.ItemNameCaption(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.55f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = qtyField,       Caption = UiStrings.QtyHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Number, WidthWeight = 0.70f, Alignment = HorzAlignment.Far, FormatString = UiStrings.NumberFormat() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.PriceField(), Caption = UiStrings.PriceHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.75f, Alignment = HorzAlignment.Far, FormatString = UiStrings.AmountFormat() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.BaseDiscountField(), Caption = UiStrings.ItemNameHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.70f, Alignment = HorzAlignment.Far, FormatString = UiStrings.AmountFormat() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.BaseTotalField(), Caption = UiStrings.TotalHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.80f, Alignment = HorzAlignment.Far, FormatString = UiStrings.AmountFormat() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.CostField(), Caption = UiStrings.CostHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.80f, Alignment = HorzAlignment.Far, FormatString = UiStrings.AmountFormat() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = UiStrings.ProfitField(), Caption = UiStrings.ProfitHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 0.80f, Alignment = HorzAlignment.Far, FormatString = UiStrings.AmountFormat() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Status_Text",   Caption = "الحالة",             DataType = StandardGridPrintExportService.ColumnDataType.Text,    WidthWeight = 1.25f, Alignment = HorzAlignment.Near }
            };
        }

        /// <summary>
        /// Builds a summary of active filters for the print subtitle, using the same "is int" test
        /// as LoadAsync so it lists what was sent to the query. For example, a chosen store plus
        /// only-returns gives the store label and text, then " - " and the only-returns label.
        /// </summary>
        private string BuildFiltersText()
        {
            var parts = new List<string>();

            if (LkpStore.EditValue is int)
                parts.Add("المخزن: " + LkpStore.Text);
            if (LkpUser.EditValue is int)
                parts.Add("المستخدم: " + LkpUser.Text);
            if (LkpAcc.EditValue is int)
                parts.Add("الحساب: " + LkpAcc.Text);
            if (LkpCategory.EditValue is int)
                parts.Add("التصنيف: " + LkpCategory.Text);
            if (LkpPayType.EditValue is int)
                parts.Add("طريقة الدفع: " + LkpPayType.Text);
            if (!string.IsNullOrWhiteSpace(TxtSearch.Text))
                parts.Add("الصنف/الملاحظات: " + TxtSearch.Text.Trim());
            // Only-returns takes precedence: when it is checked, the include-returns text is not
            // added even though that box is also checked.
            if (ChkOnlyReturns.Checked)
                parts.Add("مرتجعات فقط");
            else if (ChkIncludeReturns.Checked)
                parts.Add("مرتجعات مدرجة");
            if (ChkIncludeGifts != null && ChkIncludeGifts.Checked)
                parts.Add("الهدايا مدرجة");

            // With no filter selected, a fixed "no extra filters" text is returned instead of an
            // empty string.
            return parts.Count == 0 ? "بدون فلاتر إضافية" : string.Join(" - ", parts);
        }

        /// <summary>
        /// Exports the loaded statement. It checks export permission, requires a non-empty table,
        /// asks for a format, then sends PDF through the print service and every other format
        /// through the grid exporter.
        /// </summary>
        private void OnExport(object sender, EventArgs e)
        {
            try
            {
                // Returns quietly when EnsureCanExport reports that export is not allowed.
                if (!MelroliaPrintCenterService.EnsureCanExport(this))
                    return;

                var report = EnsureDisplayTableForPrint();
                // Both a missing table and a table with no rows stop here with a warning, before
                // any dialog opens.
                if (report == null || report.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var choice = MelroliaPrintChoiceDialog.AskExport(
                    this,
                    MelroliaPrintTemplate.Analytical,
                    Name,
                    UiStrings.ReportTitle(),
                    new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });

                if (choice.IsCancelled)
                    return;

                // PDF uses the same context and column definitions as the print preview, plus the
                // template chosen in the dialog.
                if (choice.Format == MelroliaExportFormat.Pdf)
                {
                    _printExport.ExportToPdfWithDialog(
                        this,
                        BuildReportContext(),
                        report,
                        BuildPrintColumns(),
                        choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
                    return;
                }

                // Non-PDF formats export Gc itself, so they follow the on-screen grid columns
                // rather than BuildPrintColumns.
                ClsMain.Instance.ExportToExel(UiStrings.ReportTitle(), Gc, this, format: choice.Format);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "تعذر تصدير كشف المبيعات.", Name, null, UiStrings.ExportOperationName(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر تصدير التقرير، راجع البيانات أو التواصل مع الدعم الفني.", UiStrings.ExportCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------ //
        // Grid builder
        // ------------------------------------------------------------ //

        private void BuildGrid()
        {
            // Configures the main view: clears its columns, makes it read-only and defines every
            // visible column with its caption, width and format. If the main view is not a
            // GridView, nothing is set up.
            var view = Gc.MainView as GridView;
            if (view == null) return;

            view.BeginUpdate();
            view.Columns.Clear();
            view.OptionsBehavior.ReadOnly      = true;
            view.OptionsView.ShowGroupPanel    = false;
            view.OptionsView.ColumnAutoWidth   = false;
            view.OptionsView.ShowFooter        = false;
            view.Appearance.HeaderPanel.Font   =
                new Font(view.Appearance.HeaderPanel.Font, FontStyle.Bold);
            view.Appearance.HeaderPanel.TextOptions.HAlignment =
                DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment =
                DevExpress.Utils.HorzAlignment.Center;

            // Row number
            var col1 = view.Columns.AddVisible(UiStrings.RowNumberField(), UiStrings.NoHeader());
            // The row number is an unbound integer column whose values come from the
            // CustomUnboundColumnData handler below.
            col1.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            col1.VisibleIndex = 0;
            col1.Width        = 50;
            view.CustomUnboundColumnData += (s, ev) =>
            {
                // ListSourceRowIndex is the row's position in the bound table, not its on-screen
                // position, so the table's third row shows 3 even after the grid is sorted.
                if (ev.Column == col1 && ev.IsGetData)
                    ev.Value = ev.ListSourceRowIndex + 1;
            };

            // Adds a visible column. A format string applies a DateTime format only to Reg_Date
            // and a numeric format to any other field.
            void AddColumn(string f, string cap, int w, string fmt = null)
            {
                var c = view.Columns.AddVisible(f, cap);
                c.Width = w;
                if (!string.IsNullOrEmpty(fmt))
                {
                    c.DisplayFormat.FormatType = f == "Reg_Date"
                        ? FormatType.DateTime : FormatType.Numeric;
                    c.DisplayFormat.FormatString = fmt;
                }
            }

            // Same as AddColumn but also right-aligns the cells; used for quantities and money.
            void AddFormattedColumn(string f, string cap, int w, string fmt)
            {
                AddColumn(f, cap, w, fmt);
                var c = view.Columns[f];
                if (c != null) c.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }

            AddColumn("Reg_Date",     "التاريخ",       110, "dd-MM-yyyy");
            AddColumn("Reg_Code",     "رقم القيد",      120);
            AddColumn("Doc_Code",     "رقم الفاتورة",   110);
            AddColumn("Doc_Serial",   "سلسلة",          110);
            AddColumn("Acc_Name",     "الزبون",          200);
            AddColumn(UiStrings.CustomerTypeField(), "نوع الزبون", 160);
            AddColumn(UiStrings.AccountTypeField(),  "النوع",      120);
            AddColumn(UiStrings.ItemExtraField(),    UiStrings.ItemExtraCaption(), 220);
            AddColumn("Str_Name",     "المخزن",          120);
            AddColumn("User_Name",    "المستخدم",        120);
            AddColumn(UiStrings.ItemCodeField(),     UiStrings.DescriptionHeader(), 220);
            AddColumn(UiStrings.ItemCodeAltField(),  UiStrings.ItemCodeCaption(), 140);
            AddColumn(UiStrings.ItemNameField(),     UiStrings.ItemNameCaption(), 80);
            AddColumn("Cat_Name",     "تصنيف الصنف",     140);
            AddFormattedColumn(UiStrings.QtyField(), UiStrings.QtyHeader(), 90, UiStrings.NumberFormat());
            AddFormattedColumn("Gift_Qty",     "الهدايا",           80, UiStrings.NumberFormat());
            // All money columns share one base format string taken once from the money print
            // settings.
            string moneyFormat = MelroliaMoneyPrint.BaseColumnFormat;
            AddFormattedColumn(UiStrings.PriceField(),        UiStrings.PriceHeader(),  120, moneyFormat);
            AddFormattedColumn(UiStrings.BaseDiscountField(), "سعر البيع/نقدي",         100, moneyFormat);
            AddFormattedColumn(UiStrings.BaseTotalField(),    UiStrings.TotalHeader(),  110, moneyFormat);
            AddFormattedColumn(UiStrings.CostField(),         UiStrings.CostHeader(),   110, moneyFormat);
            AddFormattedColumn(UiStrings.ProfitField(),       UiStrings.ProfitHeader(), 110, moneyFormat);
            AddColumn("Status_Text",   "الحالة",       260);

            // Rows with a negative value highlighted in red
            view.RowStyle -= OnRowStyle;
            view.RowStyle += OnRowStyle;

            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.GridBestFitKey(), 100);
            view.EndUpdate();
        }

        /// <summary>
        /// Styles rows whose profit value is below zero. It skips handles below zero and null or
        /// DBNull profit, and sets HighPriority so this style takes precedence over the view's
        /// other row appearances.
        /// </summary>
        private void OnRowStyle(object sender, RowStyleEventArgs e)
        {
            var v = sender as GridView;
            if (e.RowHandle < 0) return;
            var val = v.GetRowCellValue(e.RowHandle, UiStrings.ProfitField());
            if (val != null && val != DBNull.Value && Convert.ToDecimal(val) < 0)
            {
                e.Appearance.ForeColor = Color.Firebrick;
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.HighPriority = true;
            }
        }

        // ------------------------------------------------------------ //
        // Lookup helper
        // ------------------------------------------------------------ //

        public void InitializeLkp(GridLookUpEdit lkp, DataTable dataSource,
            string displayMember, string valueMember, string defaultColumn = null)
        {
            lkp.Properties.DataSource         = dataSource;
            lkp.Properties.DisplayMember      = displayMember;
            lkp.Properties.ValueMember        = valueMember;
            lkp.Properties.NullText           = UiStrings.EmptyValueText();
            lkp.Properties.AllowNullInput     = DevExpress.Utils.DefaultBoolean.True;
            lkp.Properties.TextEditStyle      = TextEditStyles.Standard;
            lkp.Properties.ImmediatePopup     = true;
            lkp.Properties.PopupFilterMode    = PopupFilterMode.StartsWith;

            // Preselects the first row whose value is not "0" and whose flag column is true. For
            // rows (0, flag true) and (3, flag true), 3 is chosen. If no row qualifies, EditValue
            // is left as it was.
            if (!string.IsNullOrEmpty(defaultColumn) && dataSource.Columns.Contains(defaultColumn))
                foreach (DataRow r in dataSource.Rows)
                    if (r[valueMember].ToString() != "0" &&
                        Convert.ToBoolean(r[defaultColumn]))
                    {
                        lkp.EditValue = r[valueMember];
                        break;
                    }

            var view = lkp.Properties.View;
            if (view != null)
            {
                // Existing popup columns are cleared and regenerated from the current data source,
                // so columns from an earlier binding do not remain.
                view.Columns.Clear();
                view.PopulateColumns(lkp.Properties.DataSource);
                view.OptionsView.ShowColumnHeaders = true;
                view.OptionsView.ShowIndicator     = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.OptionsBehavior.Editable      = false;
                if (view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                if (!string.IsNullOrEmpty(defaultColumn) &&
                    view.Columns[defaultColumn] != null)
                    view.Columns[defaultColumn].Visible = false;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.LookupBestFitKey(), 80);
            }
        }

        /// <summary>
        /// Reads a cell as an int, treating null and DBNull as 0.
        /// </summary>
        private static int GetInt(object o)
        { if (o == null || o == DBNull.Value) return 0; return Convert.ToInt32(o); }

        /// <summary>
        /// Reads a cell as a decimal, treating null and DBNull as 0.
        /// </summary>
        private static decimal GetDecimal(object o)
        { if (o == null || o == DBNull.Value) return 0m; return Convert.ToDecimal(o); }

        // ------------------------------------------------------------ //
        // Summary
        // ------------------------------------------------------------ //

        private void RefreshSummary(DataTable dt)
        {
            // With no table or no rows, every label is reset to "0" and the margin label goes back
            // to its non-negative color.
            if (dt == null || dt.Rows.Count == 0)
            {
                LblCountItems.Text   = LblCountInvoices.Text = "0";
                LblSumQty.Text       = LblSumGifts.Text = "0";
                LblSumSales.Text     = LblSumReturns.Text = "0";
                LblSumDiscount.Text  = LblSumNet.Text = "0";
                LblSumCost.Text      = LblSumMargin.Text = "0";
                if (LblSumQtySales  != null) LblSumQtySales.Text  = "0";
                if (LblSumQtyReturn != null) LblSumQtyReturn.Text = "0";
                LblSumMargin.ForeColor = Color.SeaGreen;
                return;
            }

            // HashSets give distinct counts, so an invoice with five item rows counts once.
            var invoiceIds = new HashSet<int>();
            var itemIds    = new HashSet<int>();

            decimal qty=0, gift=0, sales=0, returns=0, salesDisc=0, returnsDisc=0, cost=0, margin=0;
            decimal salesQty=0, returnQty=0;

            bool hasQtyCol     = dt.Columns.Contains(UiStrings.QtyField());
            bool hasGiftCol    = dt.Columns.Contains("Gift_Qty");

            foreach (DataRow r in dt.Rows)
            {
                int itmId = GetInt(r[UiStrings.UnitIdField()]);
                int invId = GetInt(r["Doc_Num"]);
                // Only positive ids are counted, so zero, null and DBNull ids are left out of both
                // counts.
                if (itmId > 0) itemIds.Add(itmId);
                if (invId > 0) invoiceIds.Add(invId);

                int docTyp = GetInt(r["Doc_Type"]);
                decimal rowQty = GetDecimal(hasQtyCol ? r[UiStrings.QtyField()] : r[UiStrings.QuantityField()]);
                qty += rowQty;

                // Document types 1 and 7 count as sales and 3 as returns. Rows of any other type
                // still add to total quantity, cost and margin, but not to sales, returns or
                // discount.
                bool isSale   = docTyp == 1 || docTyp == 7;
                bool isReturn = docTyp == 3;
                if (isSale)  salesQty += rowQty;
                else if (isReturn) returnQty += rowQty;

                if (hasGiftCol) gift += GetDecimal(r["Gift_Qty"]);

                // Base amount and discount columns are preferred, with fallback to the plain total
                // and discount fields. Cost and margin count as 0 when their columns are absent.
                decimal rowAmount   = dt.Columns.Contains(UiStrings.BaseTotalField()) ? GetDecimal(r[UiStrings.BaseTotalField()]) : GetDecimal(r[UiStrings.TotalField()]);
                decimal rowDiscount = dt.Columns.Contains(UiStrings.BaseDiscountField()) ? GetDecimal(r[UiStrings.BaseDiscountField()]) : GetDecimal(r[UiStrings.DiscountField()]);
                decimal rowCost     = dt.Columns.Contains(UiStrings.CostField()) ? GetDecimal(r[UiStrings.CostField()]) : 0m;
                decimal rowMargin   = dt.Columns.Contains(UiStrings.ProfitField()) ? GetDecimal(r[UiStrings.ProfitField()]) : 0m;

                if (isSale) { sales += rowAmount; salesDisc += rowDiscount; }
                else if (isReturn) { returns += -rowAmount; returnsDisc += -rowDiscount; }
                cost   += rowCost;
                margin += rowMargin;
            }

            // Discount is sales discounts minus the negated return discounts. Sales discount 30
            // and a return row discount of -5 give 30 - 5 = 25.
            decimal disc = salesDisc - returnsDisc;
            decimal net  = sales - returns;
            LblCountItems.Text    = itemIds.Count.ToString("N0");
            LblCountInvoices.Text = invoiceIds.Count.ToString("N0");
            LblSumQty.Text        = qty.ToString(UiStrings.NumberFormat());
            LblSumGifts.Text      = gift.ToString(UiStrings.NumberFormat());
            // One money format is chosen from all six totals together, so every money label uses
            // the same format.
            var summaryMoneyFormat = MoneyPrintFormat.ForValues(MoneyPrintFormat.Base().CurrencyDisplay, new[] { sales, returns, disc, net, cost, margin });
            LblSumSales.Text      = summaryMoneyFormat.Format(sales);
            LblSumReturns.Text    = summaryMoneyFormat.Format(returns);
            LblSumDiscount.Text   = summaryMoneyFormat.Format(disc);
            LblSumNet.Text        = summaryMoneyFormat.Format(net);
            LblSumCost.Text       = summaryMoneyFormat.Format(cost);
            LblSumMargin.Text     = summaryMoneyFormat.Format(margin);
            // Zero margin is shown in green; only a negative margin turns red.
            LblSumMargin.ForeColor = margin >= 0 ? Color.SeaGreen : Color.Firebrick;
            if (LblSumQtySales  != null) LblSumQtySales.Text  = salesQty.ToString(UiStrings.NumberFormat());
            if (LblSumQtyReturn != null) LblSumQtyReturn.Text = returnQty.ToString(UiStrings.NumberFormat());
        }

        // ------------------------------------------------------------ //

        private void OnAccKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpAcc.EditValue = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same clearing behavior for the category lookup.
        /// </summary>
        private void OnCategoryKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpCategory.EditValue = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows or hides the totals group and flips the button's arrow and text to match. Hiding
        /// the totals only changes visibility; the values are still updated on the next load.
        /// </summary>
        private void OnToggleOptional(object sender, EventArgs e)
        {
            if (LcgTotal.Visibility == DevExpress.XtraLayout.Utils.LayoutVisibility.Always)
            {
                LcgTotal.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
                btnToggleOptional.Text = "▲  إظهار الحقول الاختيارية";
            }
            else
            {
                LcgTotal.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Always;
                btnToggleOptional.Text = "▼  إخفاء الحقول الاختيارية";
            }
        }

        /// <summary>
        /// Disposes the designer's component container, then lets the base form release its
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out every control and wires the event handlers: BtnLoad to OnLoadClick,
        /// BtnPrint to OnPrint, BtnExport to OnExport, the account and category key handlers, the
        /// totals toggle and the form's Load. It makes BtnLoad the AcceptButton and sets
        /// right-to-left layout. LkpCategory starts with a decimal zero EditValue, which
        /// LoadAsync's "as int?" read treats as no category filter.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            LblSumMargin = new LabelControl();
            PnlTop = new PanelControl();
            layoutControl2 = new LayoutControl();
            BtnLoad = new SimpleButton();
            BtnPrint = new SimpleButton();
            LkpStore = new GridLookUpEdit();
            gridView21 = new GridView();
            LkpCategory = new GridLookUpEdit();
            gridLookUpEdit1View = new GridView();
            TxtDateFrom = new DateEdit();
            TxtDateTo = new DateEdit();
            LkpUser = new GridLookUpEdit();
            gridView11 = new GridView();
            BtnExport = new SimpleButton();
            LkpAcc = new GridLookUpEdit();
            gridLookUpEdit1View1 = new GridView();
            TxtSearch = new TextEdit();
            ChkIncludeReturns = new CheckEdit();
            LkpPayType = new GridLookUpEdit();
            gridView2 = new GridView();
            ChkOnlyReturns = new CheckEdit();
            ChkIncludeGifts = new CheckEdit();
            BtnExportPdf = new SimpleButton();
            layoutControlGroup2 = new LayoutControlGroup();
            layoutControlGroup3 = new LayoutControlGroup();
            layoutControlItem1 = new LayoutControlItem();
            layoutControlItem12 = new LayoutControlItem();
            layoutControlItem3 = new LayoutControlItem();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem8 = new LayoutControlItem();
            layoutControlItem9 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem13 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            layoutControlItem14 = new LayoutControlItem();
            layoutControlItem6 = new LayoutControlItem();
            layoutControlItem16 = new LayoutControlItem();
            layoutControlItem30 = new LayoutControlItem();
            Gc = new GridControl();
            Gv = new GridView();
            LblSumCost = new LabelControl();
            LblSumNet = new LabelControl();
            LblSumGifts = new LabelControl();
            LblSumQty = new LabelControl();
            LblCountInvoices = new LabelControl();
            LblCountItems = new LabelControl();
            LblSumDiscount = new LabelControl();
            LblSumReturns = new LabelControl();
            LblSumSales = new LabelControl();
            btnToggleOptional = new SimpleButton();
            LblSumQtyReturn = new LabelControl();
            LblSumQtySales = new LabelControl();
            Root = new LayoutControlGroup();
            layoutControlItem15 = new LayoutControlItem();
            layoutControlItem7 = new LayoutControlItem();
            LcgTotal = new LayoutControlGroup();
            layoutControlItem22 = new LayoutControlItem();
            layoutControlItem19 = new LayoutControlItem();
            layoutControlItem18 = new LayoutControlItem();
            layoutControlItem20 = new LayoutControlItem();
            layoutControlItem24 = new LayoutControlItem();
            layoutControlItem25 = new LayoutControlItem();
            layoutControlItem26 = new LayoutControlItem();
            layoutControlItem17 = new LayoutControlItem();
            layoutControlItem28 = new LayoutControlItem();
            layoutControlItem21 = new LayoutControlItem();
            layoutControlItem23 = new LayoutControlItem();
            layoutControlItem29 = new LayoutControlItem();
            layoutControlItem27 = new LayoutControlItem();
            ((ISupportInitialize)(layoutControl1)).BeginInit();
            layoutControl1.SuspendLayout();
            ((ISupportInitialize)(PnlTop)).BeginInit();
            PnlTop.SuspendLayout();
            ((ISupportInitialize)(layoutControl2)).BeginInit();
            layoutControl2.SuspendLayout();
            ((ISupportInitialize)(LkpStore.Properties)).BeginInit();
            ((ISupportInitialize)(gridView21)).BeginInit();
            ((ISupportInitialize)(LkpCategory.Properties)).BeginInit();
            ((ISupportInitialize)(gridLookUpEdit1View)).BeginInit();
            ((ISupportInitialize)(TxtDateFrom.Properties)).BeginInit();
            ((ISupportInitialize)(TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(TxtDateTo.Properties)).BeginInit();
            ((ISupportInitialize)(TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((ISupportInitialize)(LkpUser.Properties)).BeginInit();
            ((ISupportInitialize)(gridView11)).BeginInit();
            ((ISupportInitialize)(LkpAcc.Properties)).BeginInit();
            ((ISupportInitialize)(gridLookUpEdit1View1)).BeginInit();
            ((ISupportInitialize)(TxtSearch.Properties)).BeginInit();
            ((ISupportInitialize)(ChkIncludeReturns.Properties)).BeginInit();
            ((ISupportInitialize)(LkpPayType.Properties)).BeginInit();
            ((ISupportInitialize)(gridView2)).BeginInit();
            ((ISupportInitialize)(ChkOnlyReturns.Properties)).BeginInit();
            ((ISupportInitialize)(ChkIncludeGifts.Properties)).BeginInit();
            ((ISupportInitialize)(layoutControlGroup2)).BeginInit();
            ((ISupportInitialize)(layoutControlGroup3)).BeginInit();
            ((ISupportInitialize)(layoutControlItem1)).BeginInit();
            ((ISupportInitialize)(layoutControlItem12)).BeginInit();
            ((ISupportInitialize)(layoutControlItem3)).BeginInit();
            ((ISupportInitialize)(layoutControlItem10)).BeginInit();
            ((ISupportInitialize)(layoutControlItem8)).BeginInit();
            ((ISupportInitialize)(layoutControlItem9)).BeginInit();
            ((ISupportInitialize)(layoutControlItem2)).BeginInit();
            ((ISupportInitialize)(layoutControlItem4)).BeginInit();
            ((ISupportInitialize)(layoutControlItem5)).BeginInit();
            ((ISupportInitialize)(layoutControlItem13)).BeginInit();
            ((ISupportInitialize)(layoutControlItem11)).BeginInit();
            ((ISupportInitialize)(layoutControlItem14)).BeginInit();
            ((ISupportInitialize)(layoutControlItem6)).BeginInit();
            ((ISupportInitialize)(layoutControlItem16)).BeginInit();
            ((ISupportInitialize)(layoutControlItem30)).BeginInit();
            ((ISupportInitialize)(Gc)).BeginInit();
            ((ISupportInitialize)(Gv)).BeginInit();
            ((ISupportInitialize)(Root)).BeginInit();
            ((ISupportInitialize)(layoutControlItem15)).BeginInit();
            ((ISupportInitialize)(layoutControlItem7)).BeginInit();
            ((ISupportInitialize)(LcgTotal)).BeginInit();
            ((ISupportInitialize)(layoutControlItem22)).BeginInit();
            ((ISupportInitialize)(layoutControlItem19)).BeginInit();
            ((ISupportInitialize)(layoutControlItem18)).BeginInit();
            ((ISupportInitialize)(layoutControlItem20)).BeginInit();
            ((ISupportInitialize)(layoutControlItem24)).BeginInit();
            ((ISupportInitialize)(layoutControlItem25)).BeginInit();
            ((ISupportInitialize)(layoutControlItem26)).BeginInit();
            ((ISupportInitialize)(layoutControlItem17)).BeginInit();
            ((ISupportInitialize)(layoutControlItem28)).BeginInit();
            ((ISupportInitialize)(layoutControlItem21)).BeginInit();
            ((ISupportInitialize)(layoutControlItem23)).BeginInit();
            ((ISupportInitialize)(layoutControlItem29)).BeginInit();
            ((ISupportInitialize)(layoutControlItem27)).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(LblSumMargin);
            layoutControl1.Controls.Add(PnlTop);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Controls.Add(LblSumCost);
            layoutControl1.Controls.Add(LblSumNet);
            layoutControl1.Controls.Add(LblSumGifts);
            layoutControl1.Controls.Add(LblSumQty);
            layoutControl1.Controls.Add(LblCountInvoices);
            layoutControl1.Controls.Add(LblCountItems);
            layoutControl1.Controls.Add(LblSumDiscount);
            layoutControl1.Controls.Add(LblSumReturns);
            layoutControl1.Controls.Add(LblSumSales);
            layoutControl1.Controls.Add(btnToggleOptional);
            layoutControl1.Controls.Add(LblSumQtyReturn);
            layoutControl1.Controls.Add(LblSumQtySales);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = UiStrings.LayoutControl1Name();
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1538, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = UiStrings.LayoutControl1Name();
            // 
            // LblSumMargin
            // 
            LblSumMargin.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumMargin.Appearance.Options.UseFont = true;
            LblSumMargin.BorderStyle = BorderStyles.NoBorder;
            LblSumMargin.Location = new Point(395, 712);
            LblSumMargin.Name = UiStrings.LblSumMarginName();
            LblSumMargin.Size = new Size(255, 27);
            LblSumMargin.StyleController = layoutControl1;
            LblSumMargin.TabIndex = 1;
            // 
            // PnlTop
            // 
            PnlTop.Controls.Add(layoutControl2);
            PnlTop.Location = new Point(6, 6);
            PnlTop.Name = UiStrings.PnlTopName();
            PnlTop.Size = new Size(1526, 174);
            PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            layoutControl2.Controls.Add(BtnLoad);
            layoutControl2.Controls.Add(BtnPrint);
            layoutControl2.Controls.Add(LkpStore);
            layoutControl2.Controls.Add(LkpCategory);
            layoutControl2.Controls.Add(TxtDateFrom);
            layoutControl2.Controls.Add(TxtDateTo);
            layoutControl2.Controls.Add(LkpUser);
            layoutControl2.Controls.Add(BtnExport);
            layoutControl2.Controls.Add(LkpAcc);
            layoutControl2.Controls.Add(TxtSearch);
            layoutControl2.Controls.Add(ChkIncludeReturns);
            layoutControl2.Controls.Add(LkpPayType);
            layoutControl2.Controls.Add(ChkOnlyReturns);
            layoutControl2.Controls.Add(ChkIncludeGifts);
            layoutControl2.Controls.Add(BtnExportPdf);
            layoutControl2.Dock = DockStyle.Fill;
            layoutControl2.Location = new Point(2, 2);
            layoutControl2.Name = UiStrings.LayoutControl2Name();
            layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl2.Root = layoutControlGroup2;
            layoutControl2.Size = new Size(1522, 170);
            layoutControl2.TabIndex = 0;
            layoutControl2.Text = UiStrings.LayoutControl2Name();
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(1102, 125);
            BtnLoad.Name = UiStrings.BtnLoadName();
            BtnLoad.Size = new Size(405, 30);
            BtnLoad.StyleController = layoutControl2;
            BtnLoad.TabIndex = 7;
            BtnLoad.Text = UiStrings.LoadButtonText();
            BtnLoad.Click += new EventHandler(OnLoadClick);
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(695, 125);
            BtnPrint.Name = UiStrings.BtnPrintName();
            BtnPrint.Size = new Size(401, 30);
            BtnPrint.StyleController = layoutControl2;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = UiStrings.PrintCaption();
            BtnPrint.Click += new EventHandler(OnPrint);
            // 
            // LkpStore
            // 
            LkpStore.Location = new Point(278, 37);
            LkpStore.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            LkpStore.Name = UiStrings.LkpStoreName();
            LkpStore.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LkpStore.Properties.Appearance.Options.UseFont = true;
            LkpStore.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpStore.Properties.NullText = UiStrings.EmptyValueText();
            LkpStore.Properties.PopupView = gridView21;
            LkpStore.Size = new Size(139, 38);
            LkpStore.StyleController = layoutControl2;
            LkpStore.TabIndex = 18;
            // 
            // gridView21
            // 
            gridView21.DetailHeight = 377;
            gridView21.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView21.Name = UiStrings.GridView21Name();
            gridView21.OptionsEditForm.PopupEditFormWidth = 933;
            gridView21.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView21.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCategory
            // 
            LkpCategory.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            LkpCategory.Location = new Point(694, 36);
            LkpCategory.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            LkpCategory.Name = UiStrings.LkpCategoryName();
            LkpCategory.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LkpCategory.Properties.Appearance.Options.UseFont = true;
            LkpCategory.Properties.Appearance.Options.UseTextOptions = true;
            LkpCategory.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            LkpCategory.Properties.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            LkpCategory.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCategory.Properties.EditValueChangedFiringMode = EditValueChangedFiringMode.Buffered;
            LkpCategory.Properties.NullText = UiStrings.EmptyValueText();
            LkpCategory.Properties.PopupView = gridLookUpEdit1View;
            LkpCategory.Size = new Size(136, 38);
            LkpCategory.StyleController = layoutControl2;
            LkpCategory.TabIndex = 7;
            LkpCategory.KeyDown += new KeyEventHandler(OnCategoryKeyDown);
            // 
            // gridLookUpEdit1View
            // 
            gridLookUpEdit1View.DetailHeight = 377;
            gridLookUpEdit1View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = UiStrings.GridLookUpEdit1ViewName();
            gridLookUpEdit1View.OptionsEditForm.PopupEditFormWidth = 933;
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new Point(1282, 37);
            TxtDateFrom.Name = UiStrings.TxtDateFromName();
            TxtDateFrom.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.DisplayFormat.FormatString = UiStrings.EmptyValueText();
            TxtDateFrom.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            TxtDateFrom.Properties.EditFormat.FormatString = UiStrings.EmptyValueText();
            TxtDateFrom.Properties.EditFormat.FormatType = FormatType.DateTime;
            TxtDateFrom.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), UiStrings.EmptyValueText());
            TxtDateFrom.Size = new Size(179, 38);
            TxtDateFrom.StyleController = layoutControl2;
            TxtDateFrom.TabIndex = 2;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new Point(1087, 37);
            TxtDateTo.Name = UiStrings.TxtDateToName();
            TxtDateTo.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.DisplayFormat.FormatString = UiStrings.EmptyValueText();
            TxtDateTo.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            TxtDateTo.Properties.EditFormat.FormatString = UiStrings.EmptyValueText();
            TxtDateTo.Properties.EditFormat.FormatType = FormatType.DateTime;
            TxtDateTo.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), UiStrings.EmptyValueText());
            TxtDateTo.Size = new Size(142, 38);
            TxtDateTo.StyleController = layoutControl2;
            TxtDateTo.TabIndex = 2;
            // 
            // LkpUser
            // 
            LkpUser.Location = new Point(15, 37);
            LkpUser.Name = UiStrings.LkpUserName();
            LkpUser.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LkpUser.Properties.Appearance.Options.UseFont = true;
            LkpUser.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpUser.Properties.NullText = UiStrings.EmptyValueText();
            LkpUser.Properties.PopupView = gridView11;
            LkpUser.Size = new Size(203, 38);
            LkpUser.StyleController = layoutControl2;
            LkpUser.TabIndex = 6;
            // 
            // gridView11
            // 
            gridView11.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView11.Name = UiStrings.GridView11Name();
            gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(381, 125);
            BtnExport.Name = UiStrings.BtnExportName();
            BtnExport.Size = new Size(308, 30);
            BtnExport.StyleController = layoutControl2;
            BtnExport.TabIndex = 19;
            BtnExport.Text = UiStrings.ExportCaption();
            BtnExport.Click += new EventHandler(OnExport);
            // 
            // LkpAcc
            // 
            LkpAcc.Location = new Point(898, 37);
            LkpAcc.Name = UiStrings.LkpAccName();
            LkpAcc.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LkpAcc.Properties.Appearance.Options.UseFont = true;
            LkpAcc.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpAcc.Properties.NullText = UiStrings.EmptyValueText();
            LkpAcc.Properties.PopupView = gridLookUpEdit1View1;
            LkpAcc.Size = new Size(143, 38);
            LkpAcc.StyleController = layoutControl2;
            LkpAcc.TabIndex = 3;
            LkpAcc.KeyDown += new KeyEventHandler(OnAccKeyDown);
            // 
            // gridLookUpEdit1View1
            // 
            gridLookUpEdit1View1.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View1.Name = UiStrings.GridLookUpEdit1View1Name();
            gridLookUpEdit1View1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View1.OptionsView.ShowGroupPanel = false;
            // 
            // TxtSearch
            // 
            TxtSearch.Location = new Point(695, 81);
            TxtSearch.Name = UiStrings.TxtSearchName();
            TxtSearch.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            TxtSearch.Properties.Appearance.Options.UseFont = true;
            TxtSearch.Properties.NullValuePrompt = UiStrings.SearchPrompt();
            TxtSearch.Size = new Size(812, 38);
            TxtSearch.StyleController = layoutControl2;
            TxtSearch.TabIndex = 20;
            // 
            // ChkIncludeReturns
            // 
            ChkIncludeReturns.EditValue = true;
            ChkIncludeReturns.Location = new Point(429, 81);
            ChkIncludeReturns.Name = UiStrings.ChkIncludeReturnsName();
            ChkIncludeReturns.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            ChkIncludeReturns.Properties.Appearance.Options.UseFont = true;
            ChkIncludeReturns.Properties.AutoHeight = false;
            ChkIncludeReturns.Properties.Caption = UiStrings.IncludeReturnsCaption();
            ChkIncludeReturns.Size = new Size(221, 38);
            ChkIncludeReturns.StyleController = layoutControl2;
            ChkIncludeReturns.TabIndex = 21;
            // 
            // LkpPayType
            // 
            LkpPayType.Location = new Point(482, 37);
            LkpPayType.Name = UiStrings.LkpPayTypeName();
            LkpPayType.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LkpPayType.Properties.Appearance.Options.UseFont = true;
            LkpPayType.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpPayType.Properties.NullText = UiStrings.EmptyValueText();
            LkpPayType.Properties.PopupView = gridView2;
            LkpPayType.Size = new Size(165, 38);
            LkpPayType.StyleController = layoutControl2;
            LkpPayType.TabIndex = 5;
            // 
            // gridView2
            // 
            gridView2.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView2.Name = UiStrings.GridView2Name();
            gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView2.OptionsView.ShowGroupPanel = false;
            // 
            // ChkOnlyReturns
            // 
            ChkOnlyReturns.Location = new Point(223, 81);
            ChkOnlyReturns.Name = UiStrings.ChkOnlyReturnsName();
            ChkOnlyReturns.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            ChkOnlyReturns.Properties.Appearance.Options.UseFont = true;
            ChkOnlyReturns.Properties.AutoHeight = false;
            ChkOnlyReturns.Properties.Caption = UiStrings.OnlyReturnsCaption();
            ChkOnlyReturns.Size = new Size(200, 38);
            ChkOnlyReturns.StyleController = layoutControl2;
            ChkOnlyReturns.TabIndex = 22;
            // 
            // ChkIncludeGifts
            // 
            ChkIncludeGifts.Location = new Point(15, 81);
            ChkIncludeGifts.Name = UiStrings.ChkIncludeGiftsName();
            ChkIncludeGifts.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            ChkIncludeGifts.Properties.Appearance.Options.UseFont = true;
            ChkIncludeGifts.Properties.AutoHeight = false;
            ChkIncludeGifts.Properties.Caption = UiStrings.IncludeGiftsCaption();
            ChkIncludeGifts.Size = new Size(202, 38);
            ChkIncludeGifts.StyleController = layoutControl2;
            ChkIncludeGifts.TabIndex = 23;
            // 
            // BtnExportPdf
            // 
            BtnExportPdf.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            BtnExportPdf.Appearance.Options.UseFont = true;
            BtnExportPdf.Location = new Point(15, 125);
            BtnExportPdf.Name = UiStrings.BtnExportPdfName();
            BtnExportPdf.Size = new Size(360, 30);
            BtnExportPdf.StyleController = layoutControl2;
            BtnExportPdf.TabIndex = 7;
            BtnExportPdf.Text = UiStrings.ExportPdfText();
            // 
            // layoutControlGroup2
            // 
            layoutControlGroup2.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutControlGroup2.GroupBordersVisible = false;
            layoutControlGroup2.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup3 });
            layoutControlGroup2.Name = UiStrings.RootGroupName();
            layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 2, 2, 2);
            layoutControlGroup2.Size = new Size(1522, 170);
            layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            layoutControlGroup3.AppearanceGroup.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup3.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup3.GroupStyle = GroupStyle.Light;
            layoutControlGroup3.Items.AddRange(new BaseLayoutItem[] {
                layoutControlItem1, layoutControlItem12, layoutControlItem3, layoutControlItem10,
                layoutControlItem8, layoutControlItem9, layoutControlItem2, layoutControlItem4,
                layoutControlItem5, layoutControlItem13, layoutControlItem11, layoutControlItem14,
                layoutControlItem6, layoutControlItem16, layoutControlItem30 });
            layoutControlGroup3.Location = new Point(0, 0);
            layoutControlGroup3.Name = UiStrings.LayoutControlGroup3Name();
            layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup3.Size = new Size(1518, 166);
            layoutControlGroup3.Text = UiStrings.FiltersGroupText();
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = BtnPrint;
            layoutControlItem1.Location = new Point(680, 88);
            layoutControlItem1.MaxSize = new Size(0, 36);
            layoutControlItem1.MinSize = new Size(46, 36);
            layoutControlItem1.Name = UiStrings.LayoutItem1Name();
            layoutControlItem1.Size = new Size(407, 36);
            layoutControlItem1.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            layoutControlItem12.Control = BtnLoad;
            layoutControlItem12.Location = new Point(1087, 88);
            layoutControlItem12.MaxSize = new Size(0, 36);
            layoutControlItem12.MinSize = new Size(47, 36);
            layoutControlItem12.Name = UiStrings.LayoutItem12Name();
            layoutControlItem12.Size = new Size(411, 36);
            layoutControlItem12.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.Control = LkpStore;
            layoutControlItem3.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem3.CustomizationFormText = "المخزن";
            layoutControlItem3.Location = new Point(263, 0);
            layoutControlItem3.Name = UiStrings.LayoutItem3Name();
            layoutControlItem3.Size = new Size(204, 44);
            layoutControlItem3.Text = "المخزن";
            // 
            // layoutControlItem10
            // 
            layoutControlItem10.Control = LkpCategory;
            layoutControlItem10.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem10.CustomizationFormText = UiStrings.CategoryCustomizationText();
            layoutControlItem10.Location = new Point(680, 0);
            layoutControlItem10.Name = UiStrings.LayoutItem10Name();
            layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            layoutControlItem10.Size = new Size(203, 44);
            layoutControlItem10.Text = "تصنيف الصنف";
            // 
            // layoutControlItem8
            // 
            layoutControlItem8.Control = TxtDateFrom;
            layoutControlItem8.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem8.CustomizationFormText = UiStrings.DateFromText();
            layoutControlItem8.Location = new Point(1267, 0);
            layoutControlItem8.Name = UiStrings.LayoutItem8Name();
            layoutControlItem8.Size = new Size(231, 44);
            layoutControlItem8.Text = UiStrings.DateFromText();
            layoutControlItem8.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem8.TextToControlDistance = 5;
            // 
            // layoutControlItem9
            // 
            layoutControlItem9.Control = TxtDateTo;
            layoutControlItem9.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem9.CustomizationFormText = UiStrings.DateFromText();
            layoutControlItem9.Location = new Point(1072, 0);
            layoutControlItem9.Name = UiStrings.LayoutItem9Name();
            layoutControlItem9.Size = new Size(195, 44);
            layoutControlItem9.Text = UiStrings.DateToText();
            layoutControlItem9.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem9.TextToControlDistance = 5;
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = LkpUser;
            layoutControlItem2.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem2.CustomizationFormText = "المستخدم";
            layoutControlItem2.Location = new Point(0, 0);
            layoutControlItem2.Name = UiStrings.LayoutItem2Name();
            layoutControlItem2.Size = new Size(263, 44);
            layoutControlItem2.Text = "المستخدم";
            layoutControlItem2.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.Control = BtnExport;
            layoutControlItem4.Location = new Point(366, 88);
            layoutControlItem4.MaxSize = new Size(0, 36);
            layoutControlItem4.MinSize = new Size(73, 36);
            layoutControlItem4.Name = UiStrings.LayoutItem4Name();
            layoutControlItem4.Size = new Size(314, 36);
            layoutControlItem4.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = LkpAcc;
            layoutControlItem5.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem5.CustomizationFormText = UiStrings.AccountText();
            layoutControlItem5.Location = new Point(883, 0);
            layoutControlItem5.Name = UiStrings.LayoutItem5Name();
            layoutControlItem5.Size = new Size(189, 44);
            layoutControlItem5.Text = UiStrings.AccountText();
            layoutControlItem5.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem5.TextToControlDistance = 5;
            // 
            // layoutControlItem13
            // 
            layoutControlItem13.Control = LkpPayType;
            layoutControlItem13.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem13.CustomizationFormText = UiStrings.PayTypeText();
            layoutControlItem13.Location = new Point(467, 0);
            layoutControlItem13.Name = UiStrings.LayoutItem13Name();
            layoutControlItem13.Size = new Size(213, 44);
            layoutControlItem13.Text = UiStrings.PayTypeText();
            layoutControlItem13.TextAlignMode = TextAlignModeItem.AutoSize;
            layoutControlItem13.TextToControlDistance = 5;
            // 
            // layoutControlItem11
            // 
            layoutControlItem11.Control = ChkIncludeReturns;
            layoutControlItem11.Location = new Point(414, 44);
            layoutControlItem11.Name = UiStrings.LayoutItem11Name();
            layoutControlItem11.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 42, 3, 3);
            layoutControlItem11.Size = new Size(266, 44);
            layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem14
            // 
            layoutControlItem14.Control = ChkOnlyReturns;
            layoutControlItem14.Location = new Point(208, 44);
            layoutControlItem14.Name = UiStrings.LayoutItem14Name();
            layoutControlItem14.Size = new Size(206, 44);
            layoutControlItem14.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            layoutControlItem6.Control = TxtSearch;
            layoutControlItem6.Location = new Point(680, 44);
            layoutControlItem6.Name = UiStrings.LayoutItem6Name();
            layoutControlItem6.Size = new Size(818, 44);
            layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem16
            // 
            layoutControlItem16.Control = ChkIncludeGifts;
            layoutControlItem16.Location = new Point(0, 44);
            layoutControlItem16.Name = UiStrings.LayoutItem16Name();
            layoutControlItem16.Size = new Size(208, 44);
            layoutControlItem16.TextVisible = false;
            // 
            // layoutControlItem30
            // 
            layoutControlItem30.Control = BtnExportPdf;
            layoutControlItem30.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem30.CustomizationFormText = UiStrings.LayoutItem11Name();
            layoutControlItem30.Location = new Point(0, 88);
            layoutControlItem30.MaxSize = new Size(0, 36);
            layoutControlItem30.MinSize = new Size(68, 36);
            layoutControlItem30.Name = UiStrings.LayoutItem30Name();
            layoutControlItem30.Size = new Size(366, 36);
            layoutControlItem30.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem30.Text = UiStrings.LayoutItem11Name();
            layoutControlItem30.TextVisible = false;
            // 
            // Gc
            // 
            Gc.Location = new Point(10, 190);
            Gc.MainView = Gv;
            Gc.Name = UiStrings.GcName();
            Gc.Size = new Size(1518, 408);
            Gc.TabIndex = 2;
            Gc.ViewCollection.AddRange(new BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = UiStrings.GvName();
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // LblSumCost
            // 
            LblSumCost.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumCost.Appearance.Options.UseFont = true;
            LblSumCost.BorderStyle = BorderStyles.NoBorder;
            LblSumCost.Location = new Point(395, 683);
            LblSumCost.Name = UiStrings.LblSumCostName();
            LblSumCost.Size = new Size(255, 23);
            LblSumCost.StyleController = layoutControl1;
            LblSumCost.TabIndex = 1;
            // 
            // LblSumNet
            // 
            LblSumNet.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumNet.Appearance.Options.UseFont = true;
            LblSumNet.BorderStyle = BorderStyles.NoBorder;
            LblSumNet.Location = new Point(395, 652);
            LblSumNet.Name = UiStrings.LblSumNetName();
            LblSumNet.Size = new Size(255, 25);
            LblSumNet.StyleController = layoutControl1;
            LblSumNet.TabIndex = 1;
            // 
            // LblSumGifts
            // 
            LblSumGifts.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumGifts.Appearance.Options.UseFont = true;
            LblSumGifts.BorderStyle = BorderStyles.NoBorder;
            LblSumGifts.Location = new Point(758, 652);
            LblSumGifts.Name = UiStrings.LblSumGiftsName();
            LblSumGifts.Size = new Size(429, 25);
            LblSumGifts.StyleController = layoutControl1;
            LblSumGifts.TabIndex = 1;
            // 
            // LblSumQty
            // 
            LblSumQty.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumQty.Appearance.Options.UseFont = true;
            LblSumQty.BorderStyle = BorderStyles.NoBorder;
            LblSumQty.Location = new Point(1295, 652);
            LblSumQty.Name = UiStrings.LblSumQtyName();
            LblSumQty.Size = new Size(127, 23);
            LblSumQty.StyleController = layoutControl1;
            LblSumQty.TabIndex = 1;
            // 
            // LblCountInvoices
            // 
            LblCountInvoices.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblCountInvoices.Appearance.Options.UseFont = true;
            LblCountInvoices.BorderStyle = BorderStyles.NoBorder;
            LblCountInvoices.Location = new Point(1295, 714);
            LblCountInvoices.Name = UiStrings.LblCountInvoicesName();
            LblCountInvoices.Size = new Size(127, 25);
            LblCountInvoices.StyleController = layoutControl1;
            LblCountInvoices.TabIndex = 1;
            // 
            // LblCountItems
            // 
            LblCountItems.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblCountItems.Appearance.Options.UseFont = true;
            LblCountItems.BorderStyle = BorderStyles.NoBorder;
            LblCountItems.Location = new Point(1295, 683);
            LblCountItems.Name = UiStrings.LblCountItemsName();
            LblCountItems.Size = new Size(127, 25);
            LblCountItems.StyleController = layoutControl1;
            LblCountItems.TabIndex = 1;
            // 
            // LblSumDiscount
            // 
            LblSumDiscount.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumDiscount.Appearance.Options.UseFont = true;
            LblSumDiscount.BorderStyle = BorderStyles.NoBorder;
            LblSumDiscount.Location = new Point(14, 652);
            LblSumDiscount.Name = UiStrings.LblSumDiscountName();
            LblSumDiscount.Size = new Size(273, 25);
            LblSumDiscount.StyleController = layoutControl1;
            LblSumDiscount.TabIndex = 1;
            // 
            // LblSumReturns
            // 
            LblSumReturns.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumReturns.Appearance.Options.UseFont = true;
            LblSumReturns.BorderStyle = BorderStyles.NoBorder;
            LblSumReturns.Location = new Point(14, 683);
            LblSumReturns.Name = UiStrings.LblSumReturnsName();
            LblSumReturns.Size = new Size(273, 23);
            LblSumReturns.StyleController = layoutControl1;
            LblSumReturns.TabIndex = 1;
            // 
            // LblSumSales
            // 
            LblSumSales.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumSales.Appearance.Options.UseFont = true;
            LblSumSales.BorderStyle = BorderStyles.NoBorder;
            LblSumSales.Location = new Point(14, 712);
            LblSumSales.Name = UiStrings.LblSumSalesName();
            LblSumSales.Size = new Size(273, 27);
            LblSumSales.StyleController = layoutControl1;
            LblSumSales.TabIndex = 1;
            // 
            // btnToggleOptional
            // 
            btnToggleOptional.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnToggleOptional.Appearance.Options.UseFont = true;
            btnToggleOptional.Appearance.Options.UseTextOptions = true;
            btnToggleOptional.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
            btnToggleOptional.Location = new Point(6, 608);
            btnToggleOptional.Name = UiStrings.BtnToggleOptionalName();
            btnToggleOptional.Size = new Size(1526, 30);
            btnToggleOptional.StyleController = layoutControl1;
            btnToggleOptional.TabIndex = 3;
            btnToggleOptional.Text = "▼  إخفاء الحقول الاختيارية";
            btnToggleOptional.Click += new EventHandler(OnToggleOptional);
            // 
            // LblSumQtyReturn
            // 
            LblSumQtyReturn.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumQtyReturn.Appearance.Options.UseFont = true;
            LblSumQtyReturn.BorderStyle = BorderStyles.NoBorder;
            LblSumQtyReturn.Location = new Point(758, 683);
            LblSumQtyReturn.Name = UiStrings.LblSumQtyReturnName();
            LblSumQtyReturn.Size = new Size(429, 25);
            LblSumQtyReturn.StyleController = layoutControl1;
            LblSumQtyReturn.TabIndex = 1;
            // 
            // LblSumQtySales
            // 
            LblSumQtySales.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            LblSumQtySales.Appearance.Options.UseFont = true;
            LblSumQtySales.BorderStyle = BorderStyles.NoBorder;
            LblSumQtySales.Location = new Point(758, 714);
            LblSumQtySales.Name = UiStrings.LblSumQtySalesName();
            LblSumQtySales.Size = new Size(429, 25);
            LblSumQtySales.StyleController = layoutControl1;
            LblSumQtySales.TabIndex = 1;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlItem15, layoutControlItem7, LcgTotal, layoutControlItem27 });
            Root.Name = UiStrings.RootGroupName();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new Size(1538, 753);
            // 
            // layoutControlItem15
            // 
            layoutControlItem15.Control = PnlTop;
            layoutControlItem15.Location = new Point(0, 0);
            layoutControlItem15.Name = UiStrings.LayoutItem15Name();
            layoutControlItem15.Size = new Size(1532, 180);
            layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new Point(0, 180);
            layoutControlItem7.Name = UiStrings.LayoutItem12Name();
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(7, 7, 7, 7);
            layoutControlItem7.Size = new Size(1532, 422);
            layoutControlItem7.TextVisible = false;
            // 
            // LcgTotal
            // 
            LcgTotal.GroupStyle = GroupStyle.Light;
            LcgTotal.Items.AddRange(new BaseLayoutItem[] {
                layoutControlItem22, layoutControlItem19, layoutControlItem18, layoutControlItem20,
                layoutControlItem24, layoutControlItem25, layoutControlItem26, layoutControlItem17,
                layoutControlItem28, layoutControlItem21, layoutControlItem23, layoutControlItem29 });
            LcgTotal.Location = new Point(0, 638);
            LcgTotal.Name = UiStrings.LcgTotalName();
            LcgTotal.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 4, 4);
            LcgTotal.Size = new Size(1532, 109);
            LcgTotal.Text = UiStrings.TotalsGroupText();
            LcgTotal.TextVisible = false;
            // 
            // layoutControlItem22
            // 
            layoutControlItem22.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem22.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem22.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem22.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem22.Control = LblCountInvoices;
            layoutControlItem22.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem22.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem22.Location = new Point(1281, 62);
            layoutControlItem22.MinSize = new Size(110, 31);
            layoutControlItem22.Name = UiStrings.LayoutItem22Name();
            layoutControlItem22.Size = new Size(235, 31);
            layoutControlItem22.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem22.Text = UiStrings.CountInvoicesText();
            // 
            // layoutControlItem19
            // 
            layoutControlItem19.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem19.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem19.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem19.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem19.Control = LblSumNet;
            layoutControlItem19.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem19.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem19.Location = new Point(381, 0);
            layoutControlItem19.MaxSize = new Size(363, 31);
            layoutControlItem19.MinSize = new Size(363, 31);
            layoutControlItem19.Name = UiStrings.LayoutItem19Name();
            layoutControlItem19.Size = new Size(363, 31);
            layoutControlItem19.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem19.Text = UiStrings.SumNetText();
            // 
            // layoutControlItem18
            // 
            layoutControlItem18.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem18.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem18.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem18.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem18.Control = LblSumCost;
            layoutControlItem18.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem18.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem18.Location = new Point(381, 31);
            layoutControlItem18.MaxSize = new Size(363, 29);
            layoutControlItem18.MinSize = new Size(363, 29);
            layoutControlItem18.Name = UiStrings.LayoutItem18Name();
            layoutControlItem18.Size = new Size(363, 29);
            layoutControlItem18.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem18.Text = UiStrings.SumCostText();
            // 
            // layoutControlItem20
            // 
            layoutControlItem20.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem20.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem20.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem20.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem20.Control = LblSumGifts;
            layoutControlItem20.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem20.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem20.Location = new Point(744, 0);
            layoutControlItem20.MaxSize = new Size(537, 31);
            layoutControlItem20.MinSize = new Size(537, 31);
            layoutControlItem20.Name = UiStrings.LayoutItem20Name();
            layoutControlItem20.Size = new Size(537, 31);
            layoutControlItem20.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem20.Text = UiStrings.SumGiftsText();
            // 
            // layoutControlItem24
            // 
            layoutControlItem24.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem24.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem24.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem24.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem24.Control = LblSumDiscount;
            layoutControlItem24.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem24.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem24.Location = new Point(0, 0);
            layoutControlItem24.MaxSize = new Size(381, 31);
            layoutControlItem24.MinSize = new Size(381, 31);
            layoutControlItem24.Name = UiStrings.LayoutItem24Name();
            layoutControlItem24.Size = new Size(381, 31);
            layoutControlItem24.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem24.Text = UiStrings.SumDiscountText();
            // 
            // layoutControlItem25
            // 
            layoutControlItem25.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem25.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem25.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem25.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem25.Control = LblSumReturns;
            layoutControlItem25.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem25.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem25.Location = new Point(0, 31);
            layoutControlItem25.MaxSize = new Size(381, 29);
            layoutControlItem25.MinSize = new Size(381, 29);
            layoutControlItem25.Name = UiStrings.LayoutItem25Name();
            layoutControlItem25.Size = new Size(381, 29);
            layoutControlItem25.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem25.Text = UiStrings.SumReturnsText();
            // 
            // layoutControlItem26
            // 
            layoutControlItem26.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem26.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem26.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem26.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem26.Control = LblSumSales;
            layoutControlItem26.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem26.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem26.Location = new Point(0, 60);
            layoutControlItem26.MaxSize = new Size(381, 33);
            layoutControlItem26.MinSize = new Size(381, 33);
            layoutControlItem26.Name = UiStrings.LayoutItem26Name();
            layoutControlItem26.Size = new Size(381, 33);
            layoutControlItem26.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem26.Text = UiStrings.SumSalesText();
            // 
            // layoutControlItem17
            // 
            layoutControlItem17.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem17.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem17.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem17.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem17.Control = LblSumMargin;
            layoutControlItem17.CustomizationFormText = UiStrings.SumMarginText();
            layoutControlItem17.Location = new Point(381, 60);
            layoutControlItem17.MaxSize = new Size(363, 33);
            layoutControlItem17.MinSize = new Size(363, 33);
            layoutControlItem17.Name = UiStrings.LayoutItem17Name();
            layoutControlItem17.Size = new Size(363, 33);
            layoutControlItem17.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem17.Text = UiStrings.SumMarginText();
            // 
            // layoutControlItem28
            // 
            layoutControlItem28.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem28.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem28.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem28.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem28.Control = LblSumQtyReturn;
            layoutControlItem28.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem28.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem28.Location = new Point(744, 31);
            layoutControlItem28.MaxSize = new Size(537, 31);
            layoutControlItem28.MinSize = new Size(537, 31);
            layoutControlItem28.Name = UiStrings.LayoutItem28Name();
            layoutControlItem28.Size = new Size(537, 31);
            layoutControlItem28.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem28.Text = UiStrings.SumQtyReturnText();
            // 
            // layoutControlItem21
            // 
            layoutControlItem21.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem21.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem21.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem21.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem21.Control = LblSumQty;
            layoutControlItem21.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem21.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem21.Location = new Point(1281, 0);
            layoutControlItem21.Name = UiStrings.LayoutItem21Name();
            layoutControlItem21.Size = new Size(235, 31);
            layoutControlItem21.Text = UiStrings.SumQtyText();
            // 
            // layoutControlItem23
            // 
            layoutControlItem23.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem23.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem23.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem23.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem23.Control = LblCountItems;
            layoutControlItem23.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem23.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem23.Location = new Point(1281, 31);
            layoutControlItem23.MinSize = new Size(110, 31);
            layoutControlItem23.Name = UiStrings.LayoutItem23Name();
            layoutControlItem23.Size = new Size(235, 31);
            layoutControlItem23.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem23.Text = UiStrings.CountItemsText();
            // 
            // layoutControlItem29
            // 
            layoutControlItem29.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem29.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem29.AppearanceItemCaptionDisabled.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            layoutControlItem29.AppearanceItemCaptionDisabled.Options.UseFont = true;
            layoutControlItem29.Control = LblSumQtySales;
            layoutControlItem29.ControlAlignment = ContentAlignment.TopRight;
            layoutControlItem29.CustomizationFormText = UiStrings.LayoutItem17Name();
            layoutControlItem29.Location = new Point(744, 62);
            layoutControlItem29.MaxSize = new Size(537, 31);
            layoutControlItem29.MinSize = new Size(537, 31);
            layoutControlItem29.Name = UiStrings.LayoutItem29Name();
            layoutControlItem29.Size = new Size(537, 31);
            layoutControlItem29.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem29.Text = UiStrings.SumQtySalesText();
            // 
            // layoutControlItem27
            // 
            layoutControlItem27.Control = btnToggleOptional;
            layoutControlItem27.Location = new Point(0, 602);
            layoutControlItem27.Name = UiStrings.LayoutItem27Name();
            layoutControlItem27.Size = new Size(1532, 36);
            layoutControlItem27.TextVisible = false;
            // 
            // RptOpsSalesStatement
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1538, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = UiStrings.FormName();
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = UiStrings.FormTitle();
            Load += new EventHandler(OnLoad);
            ((ISupportInitialize)(layoutControl1)).EndInit();
            layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)(PnlTop)).EndInit();
            PnlTop.ResumeLayout(false);
            ((ISupportInitialize)(layoutControl2)).EndInit();
            layoutControl2.ResumeLayout(false);
            ((ISupportInitialize)(LkpStore.Properties)).EndInit();
            ((ISupportInitialize)(gridView21)).EndInit();
            ((ISupportInitialize)(LkpCategory.Properties)).EndInit();
            ((ISupportInitialize)(gridLookUpEdit1View)).EndInit();
            ((ISupportInitialize)(TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(TxtDateFrom.Properties)).EndInit();
            ((ISupportInitialize)(TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((ISupportInitialize)(TxtDateTo.Properties)).EndInit();
            ((ISupportInitialize)(LkpUser.Properties)).EndInit();
            ((ISupportInitialize)(gridView11)).EndInit();
            ((ISupportInitialize)(LkpAcc.Properties)).EndInit();
            ((ISupportInitialize)(gridLookUpEdit1View1)).EndInit();
            ((ISupportInitialize)(TxtSearch.Properties)).EndInit();
            ((ISupportInitialize)(ChkIncludeReturns.Properties)).EndInit();
            ((ISupportInitialize)(LkpPayType.Properties)).EndInit();
            ((ISupportInitialize)(gridView2)).EndInit();
            ((ISupportInitialize)(ChkOnlyReturns.Properties)).EndInit();
            ((ISupportInitialize)(ChkIncludeGifts.Properties)).EndInit();
            ((ISupportInitialize)(layoutControlGroup2)).EndInit();
            ((ISupportInitialize)(layoutControlGroup3)).EndInit();
            ((ISupportInitialize)(layoutControlItem1)).EndInit();
            ((ISupportInitialize)(layoutControlItem12)).EndInit();
            ((ISupportInitialize)(layoutControlItem3)).EndInit();
            ((ISupportInitialize)(layoutControlItem10)).EndInit();
            ((ISupportInitialize)(layoutControlItem8)).EndInit();
            ((ISupportInitialize)(layoutControlItem9)).EndInit();
            ((ISupportInitialize)(layoutControlItem2)).EndInit();
            ((ISupportInitialize)(layoutControlItem4)).EndInit();
            ((ISupportInitialize)(layoutControlItem5)).EndInit();
            ((ISupportInitialize)(layoutControlItem13)).EndInit();
            ((ISupportInitialize)(layoutControlItem11)).EndInit();
            ((ISupportInitialize)(layoutControlItem14)).EndInit();
            ((ISupportInitialize)(layoutControlItem6)).EndInit();
            ((ISupportInitialize)(layoutControlItem16)).EndInit();
            ((ISupportInitialize)(layoutControlItem30)).EndInit();
            ((ISupportInitialize)(Gc)).EndInit();
            ((ISupportInitialize)(Gv)).EndInit();
            ((ISupportInitialize)(Root)).EndInit();
            ((ISupportInitialize)(layoutControlItem15)).EndInit();
            ((ISupportInitialize)(layoutControlItem7)).EndInit();
            ((ISupportInitialize)(LcgTotal)).EndInit();
            ((ISupportInitialize)(layoutControlItem22)).EndInit();
            ((ISupportInitialize)(layoutControlItem19)).EndInit();
            ((ISupportInitialize)(layoutControlItem18)).EndInit();
            ((ISupportInitialize)(layoutControlItem20)).EndInit();
            ((ISupportInitialize)(layoutControlItem24)).EndInit();
            ((ISupportInitialize)(layoutControlItem25)).EndInit();
            ((ISupportInitialize)(layoutControlItem26)).EndInit();
            ((ISupportInitialize)(layoutControlItem17)).EndInit();
            ((ISupportInitialize)(layoutControlItem28)).EndInit();
            ((ISupportInitialize)(layoutControlItem21)).EndInit();
            ((ISupportInitialize)(layoutControlItem23)).EndInit();
            ((ISupportInitialize)(layoutControlItem29)).EndInit();
            ((ISupportInitialize)(layoutControlItem27)).EndInit();
            ResumeLayout(false);
        }
    }
}
