/*
 * Builds a receivables-due schedule for a date range and an optional account, shows it in a
 * read-only grid, and prints or exports it. The constructor sets default dates, shapes the grid
 * and fills the account lookup, but loads no rows. BtnLoad_Click runs LoadAsync, which reads the
 * filters through BuildRange and GetLateDays and builds the table on a worker thread. It then
 * binds the table on the UI thread and calls ConfigureGrid again. Print and PDF pass the bound
 * DataTable to StandardGridPrintExportService, using a context from BuildReportContext and column
 * definitions from BuildGridDefinitions. The other export formats are handed the live grid control
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts
{
    public partial class RptReceivablesDue : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Holds the account lookup table that LoadAccountsLookup fills and binds to LkpAcc; it is
        /// read only once, in the constructor.
        /// </summary>
        readonly Account xAccount = new Account();
        /// <summary>
        /// One service instance is shared by print preview and PDF export, so both receive the same
        /// report context and column definitions.
        /// </summary>
        readonly StandardGridPrintExportService _printExport = new StandardGridPrintExportService();

        // عنوان التقرير
        string reportTitle = "جدول حركة الذمم المدينة حسب جدول السداد (على خطر الشركاء)";

        // يلغي أي تحميل سابق
        CancellationTokenSource _cts;
        /// <summary>
        /// Kept as a field so the finally block in LoadAsync can close the overlay that was opened
        /// over the grid, whatever path the load takes.
        /// </summary>
        IOverlaySplashScreenHandle _overlay;

        // آخر مدى تاريخ تم تحميله
        DateTime dFrom;
        /// <summary>
        /// Both stay at default(DateTime) until the first load that passes validation;
        /// BuildReportContext uses that default to decide whether a loaded range exists to fall
        /// back on.
        /// </summary>
        DateTime dTo;

        // الافتراضي: 30 يوم
        const int DefaultCreditDays = 30;

        /// <summary>
        /// Only the filters and the empty grid are prepared here; rows appear after the user
        /// presses BtnLoad, which is also the form's AcceptButton.
        /// </summary>
        public RptReceivablesDue()
        {
            InitializeComponent();

            // Hides the layout item that holds BtnExportPdf, so PDF output on screen is reached
            // through the export dialog in BtnExport_Click.
            layoutControlItem10.Visibility = LayoutVisibility.Never;

            // Replaces the caption assigned in InitializeComponent.
            this.Text = Localization2.UiStrings.dts();

            this.StartPosition = FormStartPosition.CenterScreen;

            // Default range
            MelroliaReportDateGuard.ApplyDefaultRange(
                   TxtDateFrom,
                   TxtDateTo,
                   referenceDate: null);

            // Days default
            if (SpnDays != null)
                SpnDays.EditValue = 0;

            // Runs before any data exists, so columns, formats and handlers are in place;
            // LoadAsync calls it again after binding.
            ConfigureGrid();

            // Also preselects the first account, so the first load is filtered to that account
            // unless the user clears the lookup.
            LoadAccountsLookup();
        }

        // ========================== منطق الفلتر ==========================
        private (DateTime fromStart, DateTime toEnd, DateTime fromDate, DateTime toDate) BuildRange()
        {
            // Only the calendar day is used; any time part in the editors is dropped before the
            // comparison below.
            var fromDate = TxtDateFrom.DateTime.Date;
            var toDate = TxtDateTo.DateTime.Date;

            // Equal dates are accepted and give a one-day range; LoadAsync and BuildReportContext
            // both catch this exception type and handle it their own way.
            if (toDate < fromDate)
                throw new InvalidOperationException("تاريخ النهاية يجب أن يكون بعد تاريخ البداية.");

            // نطاق “موضوعي” لاختيار الفواتير/الخدمات التي تدخل ضمن التقرير
            var fromStart = fromDate.Date;
            // Stretches the end to the last tick of the To day, so records time-stamped later that
            // day still match; a To date of day D ends at D 23:59:59.9999999.
            var toEnd = toDate.Date.AddDays(1).AddTicks(-1);

            // Callers get the tick-precise bounds for the query and the plain dates for display
            // and for remembering the range.
            return (fromStart, toEnd, fromDate, toDate);
        }

        private void LoadAccountsLookup()
        {
            // Fills xAccount.Dt_Get_LkpAcc, which is bound as the data source a few lines down.
            xAccount.Data_Get_LkpAcc_SubAccounts();

            // With null input allowed, clearing the lookup gives LoadAsync a null account id, and
            // the report subtitle then reads "الكل".
            LkpAcc.Properties.AllowNullInput = DefaultBoolean.True;
            LkpAcc.Properties.NullText = "اسم الحساب";
            LkpAcc.Properties.NullValuePrompt = "اسم الحساب";
            LkpAcc.Properties.ValidateOnEnterKey = true;

            LkpAcc.Properties.BestFitMode = BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.ImmediatePopup = true;

            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);

            // The stored value is account_id, which LoadAsync turns into an int with
            // Convert.ToInt32.
            LkpAcc.Properties.DisplayMember = "account_l_name";
            LkpAcc.Properties.ValueMember = "account_id";
            // Creates the popup columns from the bound table; the caption and visibility changes
            // below only work after this call, and each one is null-checked because the table may
            // lack that column.
            LkpAcc.Properties.PopulateViewColumns();

            var view = LkpAcc.Properties.View;
            if (view != null)
            {
                if (view.Columns["account_id"] != null) view.Columns["account_id"].Visible = false;
                if (view.Columns["account_type"] != null) view.Columns["account_type"].Caption = "النوع";
                if (view.Columns["account_l_name"] != null) view.Columns["account_l_name"].Caption = "اسم الحساب";
                if (view.Columns["account_number"] != null) view.Columns["account_number"].Caption = "رقم الحساب";
                if (view.Columns["account_code"] != null) view.Columns["account_code"].Caption = "الرمز المحاسبي";
                if (view.Columns[Localization2.UiStrings.ad()] != null) view.Columns[Localization2.UiStrings.ad()].Caption = Localization2.UiStrings.aE();
                if (view.Columns["case_name"] != null) view.Columns["case_name"].Visible = false;

                // Hides each listed column that exists, including some that were just given
                // captions above, so hiding wins for those.
                foreach (var column in new[] { "account_number", Localization2.UiStrings.ad(), Localization2.UiStrings.iW(), Localization2.UiStrings.iw(), Localization2.UiStrings.DDb(), Localization2.UiStrings.ByJ(), "case_name" })
                {
                    if (view.Columns[column] != null)
                    {
                        view.Columns[column].Visible = false;
                    }
                }
            }

            LkpAcc.Properties.TextEditStyle = TextEditStyles.Standard;

            // An empty or missing table leaves EditValue null, so the first load covers every
            // account.
            if (xAccount.Dt_Get_LkpAcc != null && xAccount.Dt_Get_LkpAcc.Rows.Count > 0)
            {
                LkpAcc.EditValue = xAccount.Dt_Get_LkpAcc.Rows[0]["account_id"];
            }
        }

        // إعداد الجدول (إضافة نسب + تمييز متأخر)
        private void ConfigureGrid()
        {
            // When the main view is not a GridView nothing is configured and the grid keeps its
            // designer settings.
            if (!(Gc.MainView is GridView view)) return;

            // ===== Design =====
            view.Appearance.HeaderPanel.Font = new System.Drawing.Font("Cairo", 9.5f, System.Drawing.FontStyle.Bold);
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.HeaderPanel.TextOptions.WordWrap = WordWrap.Wrap;

            view.Appearance.Row.Font = new System.Drawing.Font("Cairo", 9f);
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            view.Appearance.FooterPanel.Font = new System.Drawing.Font("Cairo", 9f, System.Drawing.FontStyle.Bold);

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;

            // With both flags set the grid is display-only, so the bound DataTable cannot be
            // changed through it before it is printed or exported.
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsBehavior.Editable = false;

            view.ColumnPanelRowHeight = 36;
            view.RowHeight = 28;

            // ===== Columns =====
            view.Columns.Clear();

            // The first column is unbound and gets its value from View_CustomUnboundColumnData.
            var col0 = view.Columns.AddVisible(Localization2.UiStrings.NW(), Localization2.UiStrings.NoHeader());
            col0.UnboundType = UnboundColumnType.Integer;
            col0.VisibleIndex = 0;
            col0.Width = 45;

            // Removing the handler before adding it keeps one subscription even though
            // ConfigureGrid runs once in the constructor and again after every load.
            view.CustomUnboundColumnData -= View_CustomUnboundColumnData;
            view.CustomUnboundColumnData += View_CustomUnboundColumnData;

            // Columns are found by field name in the bound DataTable; a field missing from the
            // table gives an empty column rather than an error.
            view.Columns.AddVisible("invoice_due_date", "تاريخ الاستحقاق");
            view.Columns.AddVisible(Localization2.UiStrings.BZq(), Localization2.UiStrings.dtu());
            view.Columns.AddVisible(Localization2.UiStrings.dtV(), Localization2.UiStrings.dtv());
            view.Columns.AddVisible("status_bucket", "الحالة");

            view.Columns.AddVisible(Localization2.UiStrings.dtW(), Localization2.UiStrings.dtw());
            view.Columns.AddVisible(Localization2.UiStrings.mj(), Localization2.UiStrings.cxk());

            view.Columns.AddVisible(Localization2.UiStrings.dtX(), Localization2.UiStrings.dtx());
            view.Columns.AddVisible(Localization2.UiStrings.dtY(), Localization2.UiStrings.Yq());
            view.Columns.AddVisible(Localization2.UiStrings.ad(), Localization2.UiStrings.aE());

            // ===== Format =====
            foreach (var c in new[] { "remaining_amount", "paid_amount", Localization2.UiStrings.ad(), Localization2.UiStrings.dtV() })
            {
                // The lookup by name guards each column, so the formatting loops skip names that
                // were never added.
                if (view.Columns[c] != null)
                {
                    view.Columns[c].DisplayFormat.FormatType = FormatType.Numeric;
                    // The percent column shows two decimals with a sign, so 12.5 displays as
                    // 12.50%; the money columns show four decimals, so 1500 displays as
                    // 1,500.0000.
                    view.Columns[c].DisplayFormat.FormatString = c == Localization2.UiStrings.dtV() ? "{0:N2}%" : "{0:N4}";
                    view.Columns[c].AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }
            }

            foreach (var c in new[] { "invoice_due_date", Localization2.UiStrings.BZq() })
            {
                if (view.Columns[c] != null)
                {
                    view.Columns[c].DisplayFormat.FormatType = FormatType.DateTime;
                    view.Columns[c].DisplayFormat.FormatString = "yyyy-MM-dd";
                    view.Columns[c].AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
                }
            }

            if (view.Columns[Localization2.UiStrings.mj()] != null)
            {
                view.Columns[Localization2.UiStrings.mj()].Width = 180;
                view.Columns[Localization2.UiStrings.mj()].AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;
            }

            if (view.Columns[Localization2.UiStrings.dtW()] != null)
            {
                view.Columns[Localization2.UiStrings.dtW()].Width = 120;
            }

            if (view.Columns["status_bucket"] != null)
            {
                view.Columns["status_bucket"].Width = 100;
            }

            // The footer sums are attached after the columns are created, because ConfigureGrid
            // rebuilds every column each time it runs.
            ApplySummaries(view);

            // The same detach-then-attach pattern as the unbound handler, so row colouring is not
            // applied twice.
            view.RowStyle -= View_RowStyle;
            view.RowStyle += View_RowStyle;

            // Best-fit runs after formats and data are in place, so widths follow the rendered
            // text.
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, Localization2.UiStrings.dty(), 150);

            // Best-fit can shrink this text column below the 180 set earlier, so the minimum width
            // is applied again afterwards.
            if (view.Columns[Localization2.UiStrings.mj()] != null && view.Columns[Localization2.UiStrings.mj()].Width < 180)
                view.Columns[Localization2.UiStrings.mj()].Width = 180;
        }

        /// <summary>
        /// Each call cancels the previous run's token, and only a run that is still current and
        /// whose form still exists binds its result.
        /// </summary>
        private async Task LoadAsync()
        {
            // On an invalid range the user is warned and nothing changes: the grid, the remembered
            // range and any running load are left as they are.
            DateTime fromStart, toEnd, fromDate, toDate;
            try
            {
                (fromStart, toEnd, fromDate, toDate) = BuildRange();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, Localization2.UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Stored only after validation, so the print fallback in BuildReportContext always
            // holds a range that passed BuildRange.
            dFrom = fromDate;
            dTo = toDate;

            // Param: onlyOverdue
            bool onlyOverdue = false;
            if (ChkOnlyOverdue != null)
                onlyOverdue = ChkOnlyOverdue.Checked;

            // Param: overdueDays
            int lateDays = GetLateDays();

            // Param: acc
            int? accId = null;
            if (LkpAcc.EditValue != null)
                accId = Convert.ToInt32(LkpAcc.EditValue);

            // The due-status cut-off is the end of the To day, not the time of the query.
            var asOf = toEnd;

            // Cancelling signals the earlier run through its token; the check after the await
            // keeps that run from binding stale rows over these.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Inputs are disabled before the work starts, so filters, print and export cannot act
            // while a load is running.
            SetBusy(true);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                // Everything read from the UI (dates, account, flags, days) was copied into locals
                // first, so the worker thread touches no control.
                DataTable dt = await Task.Run(() =>
                {
                    // A run cancelled before it starts stops here and the token-aware Task.Run
                    // surfaces an OperationCanceledException, which the catch below swallows.
                    ct.ThrowIfCancellationRequested();
                    var an = new KashfHisab { DateFrom = fromStart, DateTo = toEnd };

                    an.Build_ReceivablesDueSchedule(
                        asOf: asOf,
                        accId: accId,
                        onlyOverdue: onlyOverdue,
                        overdueDays: lateDays,
                        defaultCreditDays: DefaultCreditDays);

                    // The builder's result table is returned to the UI thread; it may be null,
                    // which is handled below.
                    return an.Dt_ARDue;
                }, ct).ConfigureAwait(true);

                // A run that was replaced or a form that closed while the worker ran exits without
                // touching the grid; the finally block still restores the controls.
                if (ct.IsCancellationRequested || IsDisposed || Gc.IsDisposed)
                    return;

                Gc.DataSource = dt;
                // Rebuilds the columns against the new table, so widths and best-fit match the
                // loaded rows.
                ConfigureGrid();

                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات ضمن الفترة المحددة", "تنبيه",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                // Other failures are logged with the operation name and also shown to the user;
                // the grid keeps whatever it showed before.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptReceivablesDue.Load",
                    entityRef: Name,
                    userMessage: "فشل تحميل تقرير حركة الذمم المدينة حسب جدول السداد",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("فشل تحميل البيانات.", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including cancellation and early return, so the overlay
                // never stays on the grid.
                if (_overlay != null)
                    SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// The optional controls are null-checked the same way the rest of the form checks them.
        /// </summary>
        private void SetBusy(bool busy)
        {
            BtnLoad.Enabled = !busy;
            BtnPrint.Enabled = !busy;
            BtnExport.Enabled = !busy;
            if (BtnExportPdf != null)
                BtnExportPdf.Enabled = !busy;

            LkpAcc.Enabled = !busy;
            TxtDateFrom.Enabled = !busy;
            TxtDateTo.Enabled = !busy;

            if (ChkOnlyOverdue != null) ChkOnlyOverdue.Enabled = !busy;
            if (SpnDays != null) SpnDays.Enabled = !busy;
        }

        // إلغاء التحميل الجاري عند الإغلاق
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling makes a pending load return at the post-await check instead of binding to
            // a form that is closing.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        // ========================== Buttons ==========================
        private async void BtnLoad_Click(object? sender, EventArgs e)
        {
            // Exceptions are caught here because nothing awaits an async void handler, so an
            // escaping exception would not reach a caller.
            try
            {
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "تعذر تنفيذ العملية.", Name, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Returns null before the first load, or when the data source is not a DataTable; print
        /// and PDF pass that value on unchanged.
        /// </summary>
        private DataTable? CurrentData()
            => Gc?.DataSource as DataTable;

        /// <summary>
        /// Turns the spin value into an int for the report builder, clamped to the int range first
        /// so the cast cannot overflow.
        /// </summary>
        private int GetLateDays()
        {
            // A missing spin editor counts as zero days.
            if (SpnDays == null) return 0;

            decimal v = SpnDays.Value;
            if (v >= (decimal)int.MaxValue) return int.MaxValue;
            if (v <= (decimal)int.MinValue) return int.MinValue;

            // Midpoint values round to the even neighbour: 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round(v, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Builds the title, subtitle and date range that print and PDF output show.
        /// </summary>
        private StandardGridPrintExportService.ReportContext BuildReportContext()
        {
            DateTime fromHuman;
            DateTime toHuman;

            // The current editor dates are used when they form a valid range; otherwise the last
            // loaded range is used.
            try
            {
                var (_, _, fromDate, toDate) = BuildRange();
                fromHuman = fromDate;
                toHuman = toDate;
            }
            catch (InvalidOperationException)
            {
                // If nothing was ever loaded, the raw editor dates are shown even when they are in
                // the wrong order.
                fromHuman = dFrom != default ? dFrom : TxtDateFrom.DateTime.Date;
                toHuman = dTo != default ? dTo : TxtDateTo.DateTime.Date;
            }

            // A cleared lookup shows "الكل"; otherwise the lookup's display text for the chosen
            // account is used.
            var accText = LkpAcc.EditValue == null ? "الكل" : LkpAcc.Properties.GetDisplayText(LkpAcc.EditValue);

            var title = reportTitle;
            // The overdue suffix depends on the checkbox as it is now, which may differ from the
            // setting of the last load.
            if (ChkOnlyOverdue != null && ChkOnlyOverdue.Checked)
            {
                int days = GetLateDays();
                // A day count above zero names that count in the title; zero or a negative value
                // adds a plain overdue-only suffix.
                title += (days > 0) ? $" - المتأخر أكثر من {days} يوم" : " - المتأخر فقط";
            }

            return new StandardGridPrintExportService.ReportContext
            {
                Code = Name,
                Title = title,
                SubTitle = "الطرف: " + accText,
                DateFrom = fromHuman,
                DateTo = toHuman,
                PreferLandscape = true,
                ForceRightToLeftColumnOrder = true,
                FooterNote = Localization2.UiStrings.dUd(),
            };
        }

        /// <summary>
        /// These definitions drive the columns in print and PDF output, independently of the
        /// columns configured in the on-screen grid.
        /// </summary>
        private List<StandardGridPrintExportService.GridColumnDefinition> BuildGridDefinitions()
        {
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.Dak(), Caption = Localization2.UiStrings.NoHeader(), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.45f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.dtt(), Caption = Localization2.UiStrings.dtU(), DataType = StandardGridPrintExportService.ColumnDataType.Date, WidthWeight = 0.90f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.BZq(), Caption = Localization2.UiStrings.dtu(), DataType = StandardGridPrintExportService.ColumnDataType.Date, WidthWeight = 0.90f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.dtV(), Caption = Localization2.UiStrings.dtv(), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.75f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.Bzd(), Caption = Localization2.UiStrings.bUC(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.80f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.dtW(), Caption = Localization2.UiStrings.dtw(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.00f, Alignment = HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.mj(), Caption = Localization2.UiStrings.cxk(), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.60f, Alignment = HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.dtX(), Caption = Localization2.UiStrings.dtx(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.00f, Alignment = HorzAlignment.Far, FormatString = Localization2.UiStrings.bEG() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.dtY(), Caption = Localization2.UiStrings.Yq(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.00f, Alignment = HorzAlignment.Far, FormatString = Localization2.UiStrings.bEG() },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.ad(), Caption = Localization2.UiStrings.aE(), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.00f, Alignment = HorzAlignment.Far, FormatString = Localization2.UiStrings.bEG() }
            };
        }

        /// <summary>
        /// Print preview renders the bound DataTable through the shared service, not the grid
        /// control, so on-screen sorting and column widths are not carried over.
        /// </summary>
        private void BtnPrint_Click(object? sender, EventArgs e)
        {
            try
            {
                var dt = CurrentData();
                _printExport.ShowPrintPreview(this, BuildReportContext(), dt, BuildGridDefinitions());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptReceivablesDue.Print",
                    entityRef: Name,
                    userMessage: "فشل عرض معاينة الطباعة",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر عرض معاينة الطباعة.", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnExport_Click(object? sender, EventArgs e)
        {
            // Stops before showing the format dialog when EnsureCanExport returns false.
            if (!MelroliaPrintCenterService.EnsureCanExport(this)) return;

            var options = new MelroliaExportOptions
            {
                Formats = MelroliaExportFormats.Grid
            };

            var choice = MelroliaPrintChoiceDialog.AskExport(this, MelroliaPrintTemplate.Analytical, null, Text, options);
            if (choice.IsCancelled) return;

            // PDF goes through the same service path as BtnPdf_Click, but passes the template
            // picked in the dialog.
            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                ProceedPdf(choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
                return;
            }

            // Every other format is produced from the live grid control, so it reflects the grid
            // as currently displayed.
            var xOffice = ClsMain.Instance;
            xOffice.ExportToExel(
                Name: Text,
                Gc: Gc,
                xFrm: this,
                format: choice.Format);
        }

        private void BtnPdf_Click(object? sender, EventArgs e)
        {
            ProceedPdf();
        }

        /// <summary>
        /// A null template lets ExportToPdfWithDialog use its own choice; both PDF entry points
        /// meet here.
        /// </summary>
        private void ProceedPdf(StandardGridPrintExportService.ReportTemplate? preferredTemplate = null)
        {
            try
            {
                var dt = CurrentData();
                // Any exception from building the context or writing the file is logged and
                // reported in the catch below.
                _printExport.ExportToPdfWithDialog(this, BuildReportContext(), dt, BuildGridDefinitions(), preferredTemplate);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    operationName: "RptReceivablesDue.Pdf",
                    entityRef: Name,
                    userMessage: "فشل التصدير إلى PDF",
                    severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر حفظ الملف بصيغة PDF.", Localization2.UiStrings.cZG(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Each of the three money columns gets exactly one Sum item in the footer; columns that
        /// are absent are skipped.
        /// </summary>
        private void ApplySummaries(GridView view)
        {
            // المجموع يظهر في Footer
            if (view?.Columns["remaining_amount"] != null)
            {
                // Clearing before adding keeps a single sum item even if this runs again on the
                // same column.
                view.Columns["remaining_amount"].Summary.Clear();
                view.Columns["remaining_amount"].Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, "remaining_amount", MelroliaMoneyPrint.SummaryFormat(Localization2.UiStrings.cVO())));
            }

            if (view?.Columns["paid_amount"] != null)
            {
                view.Columns["paid_amount"].Summary.Clear();
                view.Columns["paid_amount"].Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, "paid_amount", MelroliaMoneyPrint.SummaryFormat(Localization2.UiStrings.cVO())));
            }

            if (view?.Columns[Localization2.UiStrings.ad()] != null)
            {
                view.Columns[Localization2.UiStrings.ad()].Summary.Clear();
                view.Columns[Localization2.UiStrings.ad()].Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, Localization2.UiStrings.ad(), MelroliaMoneyPrint.SummaryFormat(Localization2.UiStrings.cVO())));
            }
        }

        /// <summary>
        /// Supplies the value of the unbound row-number column.
        /// </summary>
        private void View_CustomUnboundColumnData(object? sender, CustomColumnDataEventArgs e)
        {
            // Numbers come from the row's position in the data source, not from the displayed
            // order, so sorting the grid reorders the numbers with their rows.
            if (e.Column.FieldName == Localization2.UiStrings.NW() && e.IsGetData)
                e.Value = e.ListSourceRowIndex + 1;
        }

        private void View_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles belong to special rows such as group rows, which have no DataRow to
            // inspect.
            if (e.RowHandle < 0)
                return;

            if (!(sender is GridView view))
                return;

            var row = view.GetDataRow(e.RowHandle);
            if (row == null) return;

            // A table without row_role gives a null role, so no row is treated as a total.
            var role = row.Table.Columns.Contains("row_role") ? Convert.ToString(row["row_role"]) : null;
            // A total row gets bold text on a light grey background and returns early, so the
            // overdue colour below never overrides it.
            if (string.Equals(role, "TOTAL", StringComparison.OrdinalIgnoreCase))
            {
                e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
                e.HighPriority = true;
                return;
            }

            // A DBNull status becomes an empty string through Convert.ToString and so matches no
            // bucket.
            var bucket = row.Table.Columns.Contains("status_bucket") ? Convert.ToString(row["status_bucket"]) : string.Empty;
            // Only rows whose status text is exactly "متأخر" are tinted; every other status keeps
            // the default row look.
            if (bucket == "متأخر")
            {
                e.Appearance.BackColor = System.Drawing.Color.MistyRose;
                e.HighPriority = true;
            }
        }
    }
}
