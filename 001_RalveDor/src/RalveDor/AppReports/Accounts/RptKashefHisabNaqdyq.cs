/*
 * Builds a cash-box account statement screen: the user picks a cash-box account, an optional cost
 * center and a date range, and the form fills a read-only grid with a statement that KashfHisab
 * builds on a worker thread. Form_Load fills both lookups. LoadReportAsync validates the inputs
 * through GetReportRange, builds the table off the UI thread and binds it to the grid. Print and
 * export read that same DataTable back from the grid and share BuildReportContext and
 * BuildGridColumns, so the printed column set is defined apart from the on-screen columns set up
 * in ConfigureGrid. A CancellationTokenSource shared by LoadReportAsync and OnFormClosing signals
 * cancellation to a pending load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Drawing;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using wpf_note;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Hosts the statement report as a borderless, right-to-left form. Its controls are created in
    /// InitializeComponent and configured further in the constructor and Form_Load.
    /// </summary>
    public class RptKashefHisabNaqdyq : XtraForm
    {
        /// <summary>
        /// Cost center passed to the statement builder. It stays 0 until the cost-center lookup
        /// changes, and 0 is also the value of the inserted "no cost center" row.
        /// </summary>
        private int _selectedCenterId;
        /// <summary>
        /// Date-only bounds chosen by the user, written by LoadReportAsync just before the worker
        /// lambda reads them.
        /// </summary>
        DateTime dFrom, dTo;
        /// <summary>
        /// Replaced on every load; the previous source is cancelled first, and OnFormClosing
        /// cancels the current one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay shown over the grid during a load, closed and cleared in the load's finally
        /// block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DateEdit TxtDateFrom;
        private DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private GridLookUpEdit LkpCashBox;
        private GridView gridLookUpEdit1View2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private SimpleButton BtnLoad;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private GridControl Gc;
        private GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private SimpleButton BtnPrint;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private GridLookUpEdit LkpCostCenters;
        private GridView gridView11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private SimpleButton BtnExportPdf;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        /// <summary>
        /// Shared by print preview and PDF export, which both pass it the grid's DataTable together
        /// with BuildReportContext and BuildGridColumns.
        /// </summary>
        private readonly StandardGridPrintExportService _printExport = new StandardGridPrintExportService();
        /// <summary>
        /// Lookup data holders: the cost-center table receives an extra row in Form_Load, and the
        /// account holder's cash-box table feeds LkpCashBox.
        /// </summary>
        private CostCenter xCostCenter = new CostCenter();
        private Account xAccount = new Account();
        /// <summary>
        /// Display text of the selected cash box, captured at each load.
        /// </summary>
        private string accountName = string.Empty;


        /// <summary>
        /// Grid columns and date editors are configured here, before Load fires. The lookups wait
        /// for Form_Load because their data is fetched there.
        /// </summary>
        public RptKashefHisabNaqdyq()
        {
            InitializeComponent();
            // Hides the stand-alone PDF button. PDF stays reachable through BtnExport when the
            // user picks the PDF format.
            layoutControlItem11.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            
            ConfigureGrid();
            SetupDates();
        }

        /// <summary>
        /// The masks must be applied before the helper writes default values, so both editors show
        /// those values in the shared format.
        /// </summary>
        private void SetupDates()
        {
            ConfigDate(TxtDateFrom);
            ConfigDate(TxtDateTo);

            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo, 0);
        }

        /// <summary>بازهٔ گزارش: ابتدای روز شروع تا پایان روز آخر، به‌همراه تاریخ‌های انتخاب‌شدهٔ کاربر.</summary>
        private (DateTime dFrom, DateTime dTo, DateTime requestedStart, DateTime requestedEnd) GetReportRange()
        {
            // An empty editor falls back to today, and any time part is dropped.
            DateTime startDate = (TxtDateFrom.EditValue as DateTime? ?? DateTime.Today).Date;
            DateTime endDate   = (TxtDateTo.EditValue   as DateTime? ?? DateTime.Today).Date;

            if (endDate < startDate)
                throw new InvalidOperationException("تاریخ پایان نمی‌تواند قبل از تاریخ شروع باشد.");

            // The inclusive end is the last tick of the end day. For a To date of day D,
            // AddDays(1) gives midnight after D and AddTicks(-1) gives D 23:59:59.9999999. The
            // untouched start and end dates come back as the last two items.
            return (
                startDate,
                endDate.Date.AddDays(1).AddTicks(-1),
                startDate,
                endDate
            );
        }

        /// <summary>
        /// Gives the mask, display format and edit format the same ClsMain.EditMask pattern so
        /// typed and shown dates agree. A null editor is ignored.
        /// </summary>
        private void ConfigDate(DateEdit dateEdit)
        {
            if (dateEdit == null) return;
            dateEdit.Properties.CalendarView = DevExpress.XtraEditors.Repository.CalendarView.Classic;
            dateEdit.Properties.VistaDisplayMode = DevExpress.Utils.DefaultBoolean.True;
            dateEdit.Properties.Mask.MaskType = MaskType.DateTime;
            dateEdit.Properties.Mask.EditMask = Classes.ClsMain.EditMask;
            dateEdit.Properties.Mask.UseMaskAsDisplayFormat = true;
            dateEdit.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dateEdit.Properties.DisplayFormat.FormatString = Classes.ClsMain.EditMask;
            dateEdit.Properties.EditFormat.FormatType = FormatType.DateTime;
            dateEdit.Properties.EditFormat.FormatString = Classes.ClsMain.EditMask;
        }

        private void Form_Load(object sender, EventArgs e)
        {
            // Both account tables must be loaded before SetupLookupEdits binds Dt_Get_LkpCashBox.
            xAccount.Data_Get_LkpAcc_CashBox(false);
            xAccount.Data_Get_LkpAcc_SubAccounts(null, false, false);
            
            SetupLookupEdits();
            xCostCenter.Data_Get_Lkp();
            if (xCostCenter.Dt_Get_Lkp != null)
            {
                // گزینه "بدون مرکز هزینه" (ID = 0)
                if (!xCostCenter.Dt_Get_Lkp.AsEnumerable().Any(r => Convert.ToInt32(r[cls_CostCenters.Col_CostCenterID]) == 0))
                {
                    var noCenterRow = xCostCenter.Dt_Get_Lkp.NewRow();
                    noCenterRow[cls_CostCenters.Col_CostCenterID] = 0;
                    noCenterRow[cls_CostCenters.Col_CostCenterName] = "بدون مرکز هزینه";
                    if (xCostCenter.Dt_Get_Lkp.Columns.Contains("CostCenterCode"))
                        noCenterRow["CostCenterCode"] = DBNull.Value;
                    xCostCenter.Dt_Get_Lkp.Rows.InsertAt(noCenterRow, 0);
                }
            }
            // SetupLookup clears EditValue to null, so the next line must come after it to
            // preselect the ID 0 row.
            SetupLookup(LkpCostCenters, xCostCenter.Dt_Get_Lkp, cls_CostCenters.Col_CostCenterName, cls_CostCenters.Col_CostCenterID);
            LkpCostCenters.EditValue = 0;
            // Attached after the preselection, so that initial assignment leaves _selectedCenterId
            // at 0. A value that does not parse as an int also resets it to 0.
            LkpCostCenters.EditValueChanged += (s2, e2) =>
            {
                _selectedCenterId = 0;
                if (LkpCostCenters.EditValue != null && int.TryParse(LkpCostCenters.EditValue.ToString(), out int _cid))
                    _selectedCenterId = _cid;
            };
        }
        /// <summary>
        /// Binds a DataTable to a grid lookup. When display and value members differ, it hides the
        /// key column and strips the popup down to bare rows. It ends with no selection.
        /// </summary>
        private void SetupLookup(GridLookUpEdit lookup, DataTable source, string displayMember, string valueMember)
        {
            lookup.Properties.DataSource = source;
            lookup.Properties.DisplayMember = displayMember;
            lookup.Properties.ValueMember = valueMember;
            lookup.Properties.PopulateViewColumns();
            var view = lookup.Properties.View;
            if (view != null)
            {
                if (displayMember != valueMember && view.Columns[valueMember] != null) view.Columns[valueMember].Visible = false;
                view.OptionsView.ShowColumnHeaders = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowFooter = false;
            }
            lookup.EditValue = null;
        }
        /// <summary>
        /// Rebuilds the grid's columns from scratch against field names expected in the statement
        /// table. It also sets formats, wrapping and row highlighting, all before any data is
        /// bound.
        /// </summary>
        private void ConfigureGrid()
        {
            var gc = Gc;
            var gridView = gc.MainView as GridView;
            if (gridView == null) return;

            gridView.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            gridView.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.OptionsView.ColumnAutoWidth = false;
            gridView.OptionsBehavior.ReadOnly = true;
            gridView.ColumnPanelRowHeight = 32;

            // ستون‌ها
            gridView.Columns.Clear();

            // ستون شماره ردیف با مقدار ثابت 1، 2، 3
            var colIdx = gridView.Columns.AddVisible("ردیف", "ردیف");
            // The numbering uses the row's index in the data source, not its on-screen position.
            // The first DataTable row shows 1 even if sorting moves it.
            colIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            colIdx.VisibleIndex = 0;
            colIdx.Width = 50;
            gridView.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == colIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            gridView.Columns.AddVisible("Date_December", "تاریخ سند");
            gridView.Columns.AddVisible("Type_TafsiliName", "نوع تفصیلی");
            gridView.Columns.AddVisible("LevelsName", "سطوح دسترسی");
            gridView.Columns.AddVisible("AccName", "حساب");
            gridView.Columns.AddVisible("TitreDetail", "شرح سند");
            // The description column gets a fixed width, a memo editor and RowAutoHeight, so long
            // text wraps onto extra lines instead of widening the grid.
            var detailCol = gridView.Columns["TitreDetail"];
            if (detailCol != null)
            {
                detailCol.Width = 300;
                detailCol.MinWidth = 220;
                detailCol.OptionsColumn.FixedWidth = true;
                detailCol.AppearanceCell.TextOptions.WordWrap = WordWrap.Wrap;
                gridView.OptionsView.RowAutoHeight = true;
                var wrapRepo = new DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit();
                gc.RepositoryItems.Add(wrapRepo);
                detailCol.ColumnEdit = wrapRepo;
            }
            gridView.Columns.AddVisible("Debit", "بدهکار");
            gridView.Columns.AddVisible("Credit", "بستانکار");
            gridView.Columns.AddVisible("Balance", "مانده");

            // آیتم‌های ساختاری ردیف جمع و مجموع را در UI پنهان می‌کنیم
            foreach (var c in new[] { "IsRunningTotal", "IsPeriodSummary", "IsOpeningBalance" })
            {
                // Hides these flag columns if the grid ever holds them, so the flags never reach
                // the screen.
                if (gridView.Columns[c] != null) gridView.Columns[c].Visible = false;
            }

            // فرمت اعداد و تراز آنها روی چپ
            foreach (var c in new[] { "Debit", "Credit", "Balance" })
            {
                if (gridView.Columns[c] != null)
                {
                    gridView.Columns[c].DisplayFormat.FormatType = FormatType.Numeric;
                    // The amount columns share the money helper's base format and are aligned to
                    // the far side.
                    gridView.Columns[c].DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                    gridView.Columns[c].AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }
            }
            if (gridView.Columns["Date_December"] != null)
            {
                gridView.Columns["Date_December"].DisplayFormat.FormatType = FormatType.DateTime;
                gridView.Columns["Date_December"].DisplayFormat.FormatString = ClsMain.GDateFormat;
            }

            gridView.RowStyle += (sender, e) =>
            {
                var view = sender as GridView;
                // Negative handles are non-data rows and have no DataRow to inspect.
                if (e.RowHandle < 0) return;
                var row = view.GetDataRow(e.RowHandle);
                if (row == null) return;
                // A missing EntryKind column yields null, which leaves the row unstyled.
                var entryKind = row.Table.Columns.Contains("EntryKind") ? Convert.ToString(row["EntryKind"]) : null;
                if (entryKind == "Detail" || entryKind == "RunningTotal")
                {
                    e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
                    // HighPriority lets this bold, light-gray style override the view's other row
                    // appearances.
                    e.HighPriority = true;
                }
            };

            MelroliaUiPerformanceHelper.SafeBestFitColumns(gridView,  "تاریخ سند,حساب", 150);
        }

        /// <summary>
        /// Shows the account name and hides the key and the listed helper columns. The first
        /// cash-box row is preselected when the table has rows, and null input is still allowed.
        /// </summary>
        private void SetupLookupEdits()
        {
            LkpCashBox.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpCashBox.Properties.NullText = "(انتخاب نشده)";
            LkpCashBox.Properties.NullValuePrompt = "(انتخاب نشده)";
            LkpCashBox.Properties.ValidateOnEnterKey = true;
            LkpCashBox.Properties.BestFitMode = BestFitMode.BestFitResizePopup;
            LkpCashBox.Properties.ImmediatePopup = true;
            LkpCashBox.Properties.DataSource = xAccount.Dt_Get_LkpCashBox;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpCashBox, false);
            LkpCashBox.Properties.DisplayMember = "AccName";
            LkpCashBox.Properties.ValueMember = cls_Account.Col_AccountID;
            LkpCashBox.Properties.PopulateViewColumns();
            var gridView = LkpCashBox.Properties.View as GridView;
            if (gridView != null)
            {
                if (gridView.Columns[cls_Account.Col_AccountID] != null) gridView.Columns[cls_Account.Col_AccountID].Visible = false;

				if (gridView.Columns["LevelsName"] != null) gridView.Columns["LevelsName"].Caption = "کد حساب";
				if (gridView.Columns["AccName"] != null) gridView.Columns["AccName"].Caption = "نام حساب";

                if (gridView.Columns["TcGet_LanguageName"] != null) gridView.Columns["TcGet_LanguageName"].Visible = false;
                if (gridView.Columns["AccNameLevel3"] != null) gridView.Columns["AccNameLevel3"].Visible = false;
                if (gridView.Columns["Lev1_Group_Name"] != null) gridView.Columns["Lev1_Group_Name"].Visible = false;
            }
			LkpCashBox.Properties.TextEditStyle = TextEditStyles.Standard;
			if (xAccount.Dt_Get_LkpCashBox != null && xAccount.Dt_Get_LkpCashBox.Rows.Count > 0)
				LkpCashBox.EditValue = xAccount.Dt_Get_LkpCashBox.Rows[0][cls_Account.Col_AccountID];
        }

        /// <summary>
        /// The wrapper reports any error that escapes LoadReportAsync, because an async void
        /// handler would otherwise let it reach the UI thread unhandled.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "بارگذاری گزارش کاردکس", "RptKashefHisabNaqdyq", null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Flow: validate the selection and range, cancel any earlier load, lock the inputs and
        /// show the overlay, then build the table on a worker thread and bind it. The finally block
        /// restores the UI on every path after the overlay appears.
        /// </summary>
        private async Task LoadReportAsync()
        {
            if (LkpCashBox.EditValue == null)
            {
                MessageBox.Show("لطفاً حساب را انتخاب کنید.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int accountId = Convert.ToInt32(LkpCashBox.EditValue);
            // Always false here, so only the selected account itself is requested.
            bool includeChildren = false;
            (DateTime dFrom, DateTime dTo, DateTime requestedStart, DateTime requestedEnd) range;
            try
            {
                range = GetReportRange();
            }
            catch (InvalidOperationException ex)
            {
                // A reversed range is shown as a warning, and nothing is changed.
                MessageBox.Show(
                    ex.Message,
                    "توجه",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The builder receives the date-only start and end, not the end-of-day bound that
            // GetReportRange also returns.
            this.dFrom = range.requestedStart;
            this.dTo = range.requestedEnd;
            accountName = LkpCashBox.Properties.GetDisplayText(LkpCashBox.EditValue);

            // Cancelling the old source before creating the new one signals any earlier pending
            // load.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            SetControlsEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                DataTable dt = await Task.Run(() =>
                {
                    // The token is checked once, before the build starts; Build_AccountStatement
                    // itself receives no token.
                    ct.ThrowIfCancellationRequested();
                    var cls = new KashfHisab
                    {
                        AccountIDFilter = accountId,
                        IncludeChildren = includeChildren,
                        DateFrom = this.dFrom,
                        DateTo = this.dTo,
                        CurrentCostCenterID = _selectedCenterId
                    };
                    cls.Build_AccountStatement();
                    return cls.Dt_AccountStatement;
                }, ct);

                // A null or empty result clears the grid so stale rows from an earlier load do not
                // remain.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show(
                        "برای حساب، تفصیلی یا مرکز هزینهٔ انتخاب‌شده، در بازهٔ تاریخ انتخابی سطر قابل استعلامی ثبت نشده است.\n"
                        + "اگر بازهٔ خیلی باز است، می‌توانید آن را تنها روی مقادیر مشخصی محدود کنید.",
                        "بدون داده", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                    return;
                }

                var gridView = (GridView)Gc.MainView;
                // Binding and best-fit happen between BeginDataUpdate and EndDataUpdate, so the
                // view refreshes once.
                gridView.BeginDataUpdate();
                Gc.DataSource = dt;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(gridView, "تاریخ سند,حساب", 150);
                gridView.EndDataUpdate();
            }
            catch (OperationCanceledException) { /* لغو شده — بدون پیام */ }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "بارگذاری کاردکس", "RptKashefHisabNaqdyq");
                MessageBox.Show("خطا در بارگذاری گزارش. لطفاً تنظیمات اتصال به پایگاه داده و تاریخ‌های خارج از محدوده را بررسی کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null) { SplashScreenManager.CloseOverlayForm(_overlay); }
                _overlay = null;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Toggles the load and print buttons, the cash-box lookup and both date editors.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            BtnLoad.Enabled       = enabled;
            BtnPrint.Enabled = enabled;
            LkpCashBox.Enabled    = enabled;
            TxtDateFrom.Enabled   = enabled;
            TxtDateTo.Enabled     = enabled;
        }

        private void Form_Closed(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Previews whatever table the grid holds now. With no load, GetCurrentReportDataTable
        /// returns null.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                var dt = GetCurrentReportDataTable();
                _printExport.ShowPrintPreview(this, BuildReportContext(), dt, BuildGridColumns());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "پیش‌نمایش چاپ کاردکس", "RptKashefHisabNaqdyq");
                MessageBox.Show("در آماده‌سازی فایل چاپ خطا رخ داد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Cancels a pending load before the form closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Returns early when EnsureCanExport returns false.
            if (!MelroliaPrintCenterService.EnsureCanExport(this)) return;

            var choice = MelroliaPrintChoiceDialog.AskExport(this, MelroliaPrintTemplate.Analytical, null, Text,
                new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });
            if (choice.IsCancelled) return;

            // PDF goes through the shared print service with the dialog's template. Other formats
            // export the on-screen grid through ClsMain.
            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                ExportToPdfFile(choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
                return;
            }
            ClsMain.Instance.ExportToExel(Text, Gc, this, format: choice.Format);
        }

        /// <summary>
        /// Returns null when nothing is bound or the source is not a DataTable.
        /// </summary>
        private DataTable GetCurrentReportDataTable() => Gc?.DataSource as DataTable;

        /// <summary>
        /// Header data for print and PDF. When the editors hold a reversed range, it falls back to
        /// their raw dates instead of throwing, so output is still produced.
        /// </summary>
        private StandardGridPrintExportService.ReportContext BuildReportContext()
        {
            DateTime dateFrom, dateTo;
            try
            {
                var pair = GetReportRange();
                dateFrom = pair.requestedStart;
                dateTo = pair.requestedEnd;
            }
            catch (InvalidOperationException)
            {
                dateFrom = TxtDateFrom.DateTime.Date;
                dateTo = TxtDateTo.DateTime.Date;
            }
            // An empty cash-box text is replaced by a dash in the subtitle.
            var an = string.IsNullOrWhiteSpace(LkpCashBox.Text) ? "—" : LkpCashBox.Text;

            return new StandardGridPrintExportService.ReportContext
            {
                Code      = "RptKashefHisabNaqdyq",
                Title     = "گزارش کاردکس حساب",
                SubTitle  = "حساب: " + an,
                DateFrom  = dateFrom,
                DateTo    = dateTo,
                PreferLandscape = true,
                FooterNote = "در ایجاد مستندات کارشناسی حسابداری",
            };
        }

        /// <summary>
        /// Column layout for printed and PDF output. Field names must match columns in the bound
        /// DataTable. WidthWeight values are relative: TitreDetail at 2.25 outweighs Ord at 0.5 by
        /// 4.5 times. The three amount columns use the long amount format.
        /// </summary>
        private List<StandardGridPrintExportService.GridColumnDefinition> BuildGridColumns()
        {
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Ord", Caption = "ردیف", DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.5f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Date_December", Caption = "تاریخ سند", DataType = StandardGridPrintExportService.ColumnDataType.Date, WidthWeight = 0.9f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Type_TafsiliName", Caption = "نوع تفصیلی", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.85f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "LevelsName", Caption = "سطوح دسترسی", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.9f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "AccName", Caption = "حساب", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.6f, Alignment = DevExpress.Utils.HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "TitreDetail", Caption = "شرح سند", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 2.25f, Alignment = DevExpress.Utils.HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Debit", Caption = "بدهکار", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = Classes.DaqiqMoneyPrint.AmountFormatStringLong },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Credit", Caption = "بستانکار", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.0f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = Classes.DaqiqMoneyPrint.AmountFormatStringLong },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Balance", Caption = "مانده", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.1f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = Classes.DaqiqMoneyPrint.AmountFormatStringLong }
            };
        }

        private void BtnExportPdf_Click(object sender, EventArgs e)
        {
            ExportToPdfFile();
        }

        /// <summary>
        /// A null template lets the service choose its default, as with the hidden PDF button.
        /// BtnExport passes the template picked in its dialog.
        /// </summary>
        private void ExportToPdfFile(StandardGridPrintExportService.ReportTemplate? template = null)
        {
            try
            {
                var dt = GetCurrentReportDataTable();
                _printExport.ExportToPdfWithDialog(this, BuildReportContext(), dt, BuildGridColumns(), template);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "خروجی PDF کاردکس", "RptKashefHisabNaqdyq");
                MessageBox.Show(
                    "در تولید فایل PDF خطا رخ داد. لطفاً دسترسی نوشتن و مسیر ذخیره را بررسی کنید.",
                    "خطا در خروجی PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the designer component container, then lets the base form dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and layout items, wires the click and Load handlers, and brackets
        /// all property setup in BeginInit/EndInit and SuspendLayout/ResumeLayout.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            BtnExport = new SimpleButton();
            BtnPrint = new SimpleButton();
            Gc = new GridControl();
            Gv = new GridView();
            TxtDateFrom = new DateEdit();
            TxtDateTo = new DateEdit();
            LkpCashBox = new GridLookUpEdit();
            gridLookUpEdit1View2 = new GridView();
            BtnLoad = new SimpleButton();
            LkpCostCenters = new GridLookUpEdit();
            gridView11 = new GridView();
            BtnExportPdf = new SimpleButton();
            Root = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpCashBox.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridLookUpEdit1View2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpCostCenters.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView11).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem8).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem6).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem11).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(BtnExport);
            layoutControl1.Controls.Add(BtnPrint);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Controls.Add(TxtDateFrom);
            layoutControl1.Controls.Add(TxtDateTo);
            layoutControl1.Controls.Add(LkpCashBox);
            layoutControl1.Controls.Add(BtnLoad);
            layoutControl1.Controls.Add(LkpCostCenters);
            layoutControl1.Controls.Add(BtnExportPdf);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new System.Drawing.Size(1003, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new System.Drawing.Point(236, 88);
            BtnExport.Name = "BtnExport";
            BtnExport.Size = new System.Drawing.Size(211, 30);
            BtnExport.StyleController = layoutControl1;
            BtnExport.TabIndex = 34;
            BtnExport.Text = "خروجی";
            BtnExport.Click += new EventHandler(BtnExport_Click);
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new System.Drawing.Point(453, 88);
            BtnPrint.Name = "BtnPrint";
            BtnPrint.Size = new System.Drawing.Size(258, 30);
            BtnPrint.StyleController = layoutControl1;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = "چاپ";
            BtnPrint.Click += new EventHandler(BtnPrint_Click);
            // 
            // Gc
            // 
            Gc.Location = new System.Drawing.Point(18, 152);
            Gc.MainView = Gv;
            Gc.Name = "Gc";
            Gc.Size = new System.Drawing.Size(967, 583);
            Gc.TabIndex = 5;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = "Gv";
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new System.Drawing.Point(236, 44);
            TxtDateFrom.Name = "TxtDateFrom";
            TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Size = new System.Drawing.Size(158, 38);
            TxtDateFrom.StyleController = layoutControl1;
            TxtDateFrom.TabIndex = 0;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new System.Drawing.Point(22, 44);
            TxtDateTo.Name = "TxtDateTo";
            TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Size = new System.Drawing.Size(154, 38);
            TxtDateTo.StyleController = layoutControl1;
            TxtDateTo.TabIndex = 2;
            // 
            // LkpCashBox
            // 
            LkpCashBox.Location = new System.Drawing.Point(717, 44);
            LkpCashBox.Name = "LkpCashBox";
            LkpCashBox.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            LkpCashBox.Properties.Appearance.Options.UseFont = true;
            LkpCashBox.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCashBox.Properties.NullText = "(انتخاب نشده)";
            LkpCashBox.Properties.PopupView = gridLookUpEdit1View2;
            LkpCashBox.Size = new System.Drawing.Size(217, 38);
            LkpCashBox.StyleController = layoutControl1;
            LkpCashBox.TabIndex = 3;
            // 
            // gridLookUpEdit1View2
            // 
            gridLookUpEdit1View2.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View2.Name = "gridLookUpEdit1View2";
            gridLookUpEdit1View2.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View2.OptionsView.ShowGroupPanel = false;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new System.Drawing.Point(717, 88);
            BtnLoad.Name = "BtnLoad";
            BtnLoad.Size = new System.Drawing.Size(264, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 4;
            BtnLoad.Text = "نمایش";
            BtnLoad.Click += new EventHandler(BtnLoad_Click);
            // 
            // LkpCostCenters
            // 
            LkpCostCenters.Location = new System.Drawing.Point(453, 44);
            LkpCostCenters.Name = "LkpCostCenters";
            LkpCostCenters.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            LkpCostCenters.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpCostCenters.Properties.NullText = "(انتخاب نشده)";
            LkpCostCenters.Properties.PopupSizeable = false;
            LkpCostCenters.Properties.PopupView = gridView11;
            LkpCostCenters.Size = new System.Drawing.Size(149, 38);
            LkpCostCenters.StyleController = layoutControl1;
            LkpCostCenters.TabIndex = 7;
            // 
            // gridView11
            // 
            gridView11.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridView11.Name = "gridView11";
            gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // BtnExportPdf
            // 
            BtnExportPdf.Appearance.Font = new System.Drawing.Font("Tahoma", 9f);
            BtnExportPdf.Appearance.Options.UseFont = true;
            BtnExportPdf.Location = new System.Drawing.Point(22, 88);
            BtnExportPdf.Name = "BtnExportPdf";
            BtnExportPdf.Size = new System.Drawing.Size(208, 30);
            BtnExportPdf.StyleController = layoutControl1;
            BtnExportPdf.TabIndex = 7;
            BtnExportPdf.Text = "خطا در خروجی PDF";
            BtnExportPdf.Click += new EventHandler(BtnExportPdf_Click);
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlGroup1, layoutControlItem7 });
            Root.Name = "Root";
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font("Tahoma", 9f);
            layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9f);
            layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem2, layoutControlItem3, layoutControlItem1, layoutControlItem13, layoutControlItem5, layoutControlItem8, layoutControlItem6, layoutControlItem11 });
            layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new System.Drawing.Size(997, 134);
            layoutControlGroup1.Text = "شرایط گزارش";
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = TxtDateTo;
            layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            layoutControlItem2.Name = "layoutControlItem2";
            layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem2.Size = new System.Drawing.Size(214, 44);
            layoutControlItem2.Text = "تا تاریخ";
            layoutControlItem2.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.Control = BtnExport;
            layoutControlItem3.Location = new System.Drawing.Point(214, 44);
            layoutControlItem3.Name = "layoutControlItem3";
            layoutControlItem3.Size = new System.Drawing.Size(217, 36);
            layoutControlItem3.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = TxtDateFrom;
            layoutControlItem1.Location = new System.Drawing.Point(214, 0);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem1.Size = new System.Drawing.Size(217, 44);
            layoutControlItem1.Text = "از تاریخ";
            layoutControlItem1.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem1.TextToControlDistance = 5;
            // 
            // layoutControlItem13
            // 
            layoutControlItem13.Control = LkpCostCenters;
            layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem13.CustomizationFormText = "مرکز هزینه";
            layoutControlItem13.Location = new System.Drawing.Point(431, 0);
            layoutControlItem13.Name = "layoutControlItem13";
            layoutControlItem13.Size = new System.Drawing.Size(264, 44);
            layoutControlItem13.Text = "مرکز هزینه";
            layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem13.TextToControlDistance = 16;
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = LkpCashBox;
            layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem5.CustomizationFormText = "حساب";
            layoutControlItem5.Location = new System.Drawing.Point(695, 0);
            layoutControlItem5.Name = "layoutControlItem5";
            layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem5.Size = new System.Drawing.Size(270, 44);
            layoutControlItem5.Text = "صندوق";
            layoutControlItem5.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem5.TextToControlDistance = 5;
            // 
            // layoutControlItem8
            // 
            layoutControlItem8.Control = BtnPrint;
            layoutControlItem8.Location = new System.Drawing.Point(431, 44);
            layoutControlItem8.Name = "layoutControlItem8";
            layoutControlItem8.Size = new System.Drawing.Size(264, 36);
            layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            layoutControlItem6.Control = BtnLoad;
            layoutControlItem6.Location = new System.Drawing.Point(695, 44);
            layoutControlItem6.Name = "layoutControlItem6";
            layoutControlItem6.Size = new System.Drawing.Size(270, 36);
            layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            layoutControlItem11.Control = BtnExportPdf;
            layoutControlItem11.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem11.CustomizationFormText = "layoutControlItem11";
            layoutControlItem11.Location = new System.Drawing.Point(0, 44);
            layoutControlItem11.Name = "layoutControlItem11";
            layoutControlItem11.Size = new System.Drawing.Size(214, 36);
            layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new System.Drawing.Point(0, 134);
            layoutControlItem7.Name = "layoutControlItem7";
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new System.Drawing.Size(997, 613);
            layoutControlItem7.TextVisible = false;
            // 
            // RptKashefHisabNaqdyq
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1003, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "RptKashefHisabNaqdyq";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "گزارش کاردکس حساب صندوق";
            Load += new EventHandler(Form_Load);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpCashBox.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridLookUpEdit1View2).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpCostCenters.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView11).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem8).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem6).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem11).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }

    }
}
