/*
 * Shows cash vouchers for a date range in a grid, either one row per voucher or one row per
 * voucher line, and prints or exports that grid. The constructor loads lookup tables for users,
 * cash boxes and accounts and builds the summary column layout. The Load button reads the dates
 * and the four lookups, where a null value means no filter, and queries OpsCashReports on a worker
 * task while the inputs are locked and an overlay covers the grid. The details check box decides
 * both which query runs and which column layout is rebuilt once the data arrives. One
 * CancellationTokenSource is shared by successive loads and by form closing, so either one cancels
 * an older load if its query has not started yet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using System.Threading;
using System.Threading.Tasks;

using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppReports.Common;

namespace RalveDor.AppReports.Operations
{
    public partial class RptOpsCashVouchers : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The lookup tables loaded into these objects become the lookups' DataSource, so the
        /// objects stay alive for as long as the form does.
        /// </summary>
        Account xAccount = new Account();
        User xUser = new User();

        /// <summary>
        /// Controls must exist before anything else runs, so InitializeComponent comes first. Then
        /// the default date range is set, the lookups are filled and the grid gets the summary
        /// layout, which matches the unchecked details box.
        /// </summary>
        public RptOpsCashVouchers()
        {
            InitializeComponent();

            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);

            SetupLookups();
            SetupGridAppearance();
        }


        private void SetupLookups()
        {
            SetupTypeLookup();

            // Each fetch runs before the setup call that binds its table, because the setup
            // assigns the table as DataSource and builds the popup columns from it.
            xUser.Data_Get_Lkp();
            SetupGridLookUpSearch(LkpUser, xUser.Dt_Get_Lkp, "F_FullName", "UserName");

            // Both account fetches run before SetupAccountsLookup, which binds Dt_Get_LkpAcc to
            // LkpAcc and Dt_Get_LkpCashBox to LkpCashBox.
            xAccount.Data_Get_LkpAcc_CashBox();
            xAccount.Data_Get_LkpAcc_SubAccounts();

            SetupAccountsLookup();
        }

        private void SetupTypeLookup()
        {
            // The first row carries a null ID, so choosing it leaves vtype null in LoadDataAsync
            // and no type filter is applied. Choosing the receipt row passes 2 and the payment row
            // passes 1.
            var list = new List<IdNameNullable>
            {
                new IdNameNullable { ID = null, Name = RalveDor.AppReports.UI.QuNameOf.LANG_ALL },
                new IdNameNullable { ID = 2,    Name = RalveDor.AppReports.UI.QuNameOf.LANG_RECEIPT_OP },
                new IdNameNullable { ID = 1,    Name = RalveDor.AppReports.UI.QuNameOf.LANG_PAYMENT_OP }
            };

            LkpType.Properties.DataSource = list;
            LkpType.Properties.DisplayMember = RalveDor.AppReports.UI.QuNameOf.LANG_NAME;
            LkpType.Properties.ValueMember = RalveDor.AppReports.UI.QuNameOf.LANG_ID;
            LkpType.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpType.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            LkpType.Properties.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.StartsWith;

            // The same constants used as DisplayMember and ValueMember name the generated columns.
            // The ID column is hidden and the name column gets a caption, and each null check
            // skips a column that PopulateColumns did not create.
            var v = LkpType.Properties.View;
            if (v != null)
            {
                v.PopulateColumns(list);
                if (v.Columns[RalveDor.AppReports.UI.QuNameOf.LANG_ID] != null) v.Columns[RalveDor.AppReports.UI.QuNameOf.LANG_ID].Visible = false;
                if (v.Columns[RalveDor.AppReports.UI.QuNameOf.LANG_NAME] != null) v.Columns[RalveDor.AppReports.UI.QuNameOf.LANG_NAME].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_NAME_AR;

                v.OptionsView.ShowColumnHeaders = true;
                MelroliaUiPerformanceHelper.SafeBestFitColumns(v, minWidth: 80);
            }

            SetupSearch(LkpType);
        }

        /// <summary>
        /// Both account lookups follow the same pattern: allow null, bind the table, apply the
        /// shared compact helper, set display and value members, generate the columns, then hide or
        /// caption them by field name. Only fields present in the bound table are touched.
        /// </summary>
        private void SetupAccountsLookup()
        {
            LkpAcc.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpAcc.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpAcc.Properties.NullValuePrompt = Localization2.UiStrings.EmptyValueText();
            LkpAcc.Properties.ValidateOnEnterKey = true;

            LkpAcc.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.ImmediatePopup = true;
            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc;

            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc);

            LkpAcc.Properties.DisplayMember = "AccName";
            LkpAcc.Properties.ValueMember = "Acc_ID";

            LkpAcc.Properties.PopulateViewColumns();

            var v = LkpAcc.Properties.View;
            if (v != null)
            {
                if (v.Columns["Acc_ID"] != null) v.Columns["Acc_ID"].Visible = false;
                if (v.Columns["AccNum"] != null) v.Columns["AccNum"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_ACC_CODE;
                if (v.Columns["AccName"] != null) v.Columns["AccName"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_ACC_NAME;
                if (v.Columns["AccLevel"] != null) v.Columns["AccLevel"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_LEVEL;
                if (v.Columns["SystemName"] != null) v.Columns["SystemName"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_SYSTEM;
                if (v.Columns["NameID"] != null) v.Columns["NameID"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_ACC_TYPE;
                if (v.Columns["A_Flag"] != null) v.Columns["A_Flag"].Visible = false;
                if (v.Columns["AccCurType_ID"] != null) v.Columns["AccCurType_ID"].Visible = false;
                if (v.Columns["SystemType_ID"] != null) v.Columns["SystemType_ID"].Visible = false;
                if (v.Columns["AccType_ID"] != null) v.Columns["AccType_ID"].Visible = false;
                if (v.Columns["AccSys_ID"] != null) v.Columns["AccSys_ID"].Visible = false;
            }

            LkpAcc.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;

            LkpCashBox.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            LkpCashBox.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpCashBox.Properties.NullValuePrompt = Localization2.UiStrings.EmptyValueText();
            LkpCashBox.Properties.ValidateOnEnterKey = true;

            LkpCashBox.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            LkpCashBox.Properties.ImmediatePopup = true;
            LkpCashBox.Properties.DataSource = xAccount.Dt_Get_LkpCashBox;

            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpCashBox);

            LkpCashBox.Properties.DisplayMember = "AccName";
            LkpCashBox.Properties.ValueMember = "Acc_ID";

            LkpCashBox.Properties.PopulateViewColumns();

            // The cash box popup hides more system columns than the account popup and captions the
            // code and name fields with cash-box labels.
            var cv = LkpCashBox.Properties.View;
            if (cv != null)
            {
                if (cv.Columns["Acc_ID"] != null) cv.Columns["Acc_ID"].Visible = false;
                if (cv.Columns["AccNum"] != null) cv.Columns["AccNum"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_CASHBOX_CODE;
                if (cv.Columns["AccName"] != null) cv.Columns["AccName"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_CASHBOX_NAME;
                if (cv.Columns["SystemName"] != null) cv.Columns["SystemName"].Visible = false;
                if (cv.Columns["AccSys_ID"] != null) cv.Columns["AccSys_ID"].Visible = false;
                if (cv.Columns["A_Flag"] != null) cv.Columns["A_Flag"].Visible = false;
            }

            LkpCashBox.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
        }

        /// <summary>
        /// Binds any DataTable to a grid lookup and rebuilds its popup columns from that table. The
        /// value column is hidden, known field names get captions, and rows cannot be edited but
        /// can be filtered through the auto filter row.
        /// </summary>
        private void SetupGridLookUpSearch(DevExpress.XtraEditors.GridLookUpEdit lkp, DataTable dt, string displayMember, string valueMember)
        {
            lkp.Properties.DataSource = dt;
            lkp.Properties.DisplayMember = displayMember;
            lkp.Properties.ValueMember = valueMember;
            lkp.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            lkp.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            lkp.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lkp.Properties.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.StartsWith;

            var v = lkp.Properties.View;
            if (v != null)
            {
                // Clearing first means the popup shows only the fields of dt and no column left
                // from an earlier layout.
                v.Columns.Clear();
                v.PopulateColumns(dt);

                if (v.Columns[valueMember] != null) v.Columns[valueMember].Visible = false;

                if (v.Columns["F_FullName"] != null) v.Columns["F_FullName"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_USER_28;
                if (v.Columns["F_Name"] != null) v.Columns["F_Name"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_USER_NAME;
                if (v.Columns["AccNum"] != null) v.Columns["AccNum"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_ACC_CODE;
                if (v.Columns["AccName"] != null) v.Columns["AccName"].Caption = RalveDor.AppReports.UI.QuNameOf.LANG_ACC_NAME;

                v.OptionsBehavior.Editable = false;
                v.OptionsView.ShowAutoFilterRow = true;
                v.OptionsView.ShowIndicator = false;

                MelroliaUiPerformanceHelper.SafeBestFitColumns(v, minWidth: 80);
            }

            SetupSearch(lkp);
        }

        /// <summary>
        /// Backspace or Delete clears the selection to null, which LoadDataAsync reads as no
        /// filter. Setting Handled keeps the editor from also applying the key to its text.
        /// </summary>
        private void SetupSearch(DevExpress.XtraEditors.GridLookUpEdit lkp)
        {
            lkp.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                {
                    lkp.EditValue = null;
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Does the same as SetupSearch for the account lookup, but through the handler wired in
        /// the designer, since SetupSearch is not called for LkpAcc.
        /// </summary>
        private void LkpAcc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpAcc.EditValue = null;
                e.Handled = true;
            }
        }

        private void LkpCashBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                LkpCashBox.EditValue = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The returned task is discarded. LoadDataAsync reports its own failures inside its try
        /// block rather than through the task.
        /// </summary>
        private void BtnLoad_Click(object sender, EventArgs e)
        {
            _ = LoadDataAsync();
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            // The title follows the details box as it stands at click time. The subtitle and dates
            // are read from the current filter controls.
            var title = ChkDetails.Checked ? RalveDor.AppReports.UI.QuNameOf.LANG_CASH_VOUCHERS_DETAILS : RalveDor.AppReports.UI.QuNameOf.LANG_CASH_VOUCHERS_DATE;

            // Both dates are cut to midnight with .Date, the same way LoadDataAsync cuts them
            // before querying.
            UnifiedGridReportHelper.PrintFromGrid(
                owner: this,
                grid: Gc,
                code: nameof(RptOpsCashVouchers),
                title: title,
                subTitle: BuildSubTitle(),
                dateFrom: TxtDateFrom.DateTime.Date,
                dateTo: TxtDateTo.DateTime.Date
                );
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            var title = ChkDetails.Checked ? RalveDor.AppReports.UI.QuNameOf.LANG_CASH_VOUCHERS_DETAILS : RalveDor.AppReports.UI.QuNameOf.LANG_CASH_VOUCHERS_DATE;

            UnifiedGridReportHelper.ExportPdfFromGrid(
                owner: this,
                grid: Gc,
                code: nameof(RptOpsCashVouchers),
                title: title,
                subTitle: BuildSubTitle(),
                dateFrom: TxtDateFrom.DateTime.Date,
                dateTo: TxtDateTo.DateTime.Date
                );
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Switches the grid between the line layout and the voucher layout without reloading,
        /// rebuilding the columns for the current check state.
        /// </summary>
        private void ChkDetails_CheckedChanged(object sender, EventArgs e)
        {
            if (ChkDetails.Checked)
                SetupDetailsGridAppearance();
            else
                SetupGridAppearance();
        }

        #region SetupGridAppearance
        /// <summary>
        /// The handle is set while a load is running and set back to null in that load's finally
        /// block.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Replaced on every load. The previous source is cancelled first, so a newer load or
        /// OnFormClosing can cancel an older load.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Rebuilds the voucher-level layout from scratch: it clears the columns, restyles the
        /// view, adds a row-number column and the voucher fields, formats the four amount columns
        /// as money and gives each one a footer sum.
        /// </summary>
        private void SetupGridAppearance()
        {
            if (!(Gc.MainView is GridView v)) return;

            v.BeginUpdate();
            v.Columns.Clear();
            ApplyGridBaseStyle(v);

            var cIdx = v.Columns.AddVisible("IDX", Localization2.UiStrings.NoHeader());
            cIdx.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            cIdx.VisibleIndex = 0;
            cIdx.Width = 50;

            // The number is taken from the row's position in the data source plus one, so the
            // first data row shows 1 and the tenth shows 10. The handler compares against the
            // column created in this call.
            v.CustomUnboundColumnData += (s, e) =>
            {
                if (e.Column == cIdx && e.IsGetData)
                    e.Value = e.ListSourceRowIndex + 1;
            };

            v.Columns.AddVisible("F_FullName", RalveDor.AppReports.UI.QuNameOf.LANG_USER_28);
            v.Columns.AddVisible("VouDate", RalveDor.AppReports.UI.QuNameOf.LANG_DATE).DisplayFormat.FormatString = "yyyy-MM-dd";
            v.Columns["VouDate"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            v.Columns.AddVisible("VouNum", RalveDor.AppReports.UI.QuNameOf.LANG_NUMBER_45);
            v.Columns.AddVisible("VouTypeName", RalveDor.AppReports.UI.QuNameOf.LANG_REC_OR_PAY);
            v.Columns.AddVisible("VouDesc", RalveDor.AppReports.UI.QuNameOf.LANG_DESC);
            v.Columns.AddVisible("CurName", RalveDor.AppReports.UI.QuNameOf.LANG_CURRENCY_45);
            v.Columns.AddVisible("VouAmount", RalveDor.AppReports.UI.QuNameOf.LANG_VOU_AMOUNT);
            v.Columns.AddVisible("VouConvertAmount", RalveDor.AppReports.UI.QuNameOf.LANG_CONVERT_AMOUNT);
            v.Columns.AddVisible("VouConvertAmountLoc", RalveDor.AppReports.UI.QuNameOf.LANG_CONVERT_AMOUNT_LOC);
            v.Columns.AddVisible("VouConvertAmountAcc", RalveDor.AppReports.UI.QuNameOf.LANG_CONVERT_AMOUNT_ACC);

            // The formatting and summary helpers find columns by field name, so they must run
            // after AddVisible has created them. They do nothing for a name that is not present.
            FormatMoneyColumn("VouAmount");
            FormatMoneyColumn("VouConvertAmount");
            FormatMoneyColumn("VouConvertAmountLoc");
            FormatMoneyColumn("VouConvertAmountAcc");

            AddColumnSummary("VouAmount", "F3");
            AddColumnSummary("VouConvertAmount", "F3");
            AddColumnSummary("VouConvertAmountLoc", "F3");
            AddColumnSummary("VouConvertAmountAcc", "F3");

            MelroliaUiPerformanceHelper.SafeBestFitColumns(v, minWidth: 100);
            v.EndUpdate();
        }

        /// <summary>
        /// ReadOnly stops edits and the footer is turned on so the column sums can show.
        /// ColumnAutoWidth is turned off so the widths from best fit are kept. The bold header font
        /// is built from the view's current header font.
        /// </summary>
        private void ApplyGridBaseStyle(GridView v)
        {
            v.OptionsBehavior.ReadOnly = true;
            v.OptionsView.ShowGroupPanel = false;
            v.OptionsView.ColumnAutoWidth = false;
            v.OptionsView.ShowFooter = true;

            v.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            v.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            v.Appearance.HeaderPanel.Font = new Font(v.Appearance.HeaderPanel.Font, FontStyle.Bold);
            v.ColumnPanelRowHeight = 36;
        }

        /// <summary>
        /// Runs in order: cancel the earlier load, validate the dates, read the filters, lock the
        /// UI, show the overlay, query on a worker task, then bind the result and rebuild the
        /// columns. The finally block always removes the overlay and unlocks the UI, including
        /// after the no-data early return.
        /// </summary>
        private async Task LoadDataAsync()
        {
            _cts?.Cancel();               // cancel previous
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            var d1 = TxtDateFrom.DateTime.Date;
            var d2 = TxtDateTo.DateTime.Date;
            // The check runs before the UI is locked, so the warning returns with nothing left to
            // undo. Equal dates pass and query a single day.
            if (d2 < d1)
            {
                MessageBox.Show(RalveDor.AppReports.UI.QuNameOf.LANG_RANGE, RalveDor.AppReports.UI.QuNameOf.LANG_ERROR_ALERT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An "as int?" cast gives null when a lookup is empty or holds a value that is not an
            // int. The query then treats that filter as absent.
            int? vtype = LkpType.EditValue as int?;
            int? cashBoxId = LkpCashBox.EditValue as int?;
            int? accId = LkpAcc.EditValue as int?;

            string userName = null;
            if (LkpUser.EditValue != null)
            {
                // Passes the text shown for the selected user, which is the F_FullName display
                // member, not the UserName value member. Blank text is turned back into null so
                // that no user filter applies.
                userName = LkpUser.Properties.GetDisplayText(LkpUser.EditValue);
                if (string.IsNullOrWhiteSpace(userName)) userName = null;
            }

            // lock UI
            SetUiBusy(true);

            _overlay = SplashScreenManager.ShowOverlayForm(Gc);

            try
            {
                var svc = new OpsCashReports();

                // The token is checked only once, before the query starts, and is also passed to
                // Task.Run. A query that is already running finishes, and its result is still
                // bound.
                var dt = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();

                    if (ChkDetails.Checked)
                        return svc.GetVouchersDetails(d1, d2, vtype, userName, cashBoxId, accId);
                    else
                        return svc.GetVouchersRegister(d1, d2, vtype, userName, cashBoxId, accId);
                }, ct);

                // A null or empty result clears the grid and returns. The finally block then still
                // closes the overlay and unlocks the inputs.
                if (dt == null || dt.Rows.Count == 0)
                {
                    MessageBox.Show(RalveDor.AppReports.UI.QuNameOf.LANG_NO_DATA_2, RalveDor.AppReports.UI.QuNameOf.LANG_INFORMATION, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Gc.DataSource = null;
                    return;
                }

                var v = (GridView)Gc.MainView;
                // The data source is bound and the columns are rebuilt between BeginDataUpdate and
                // EndDataUpdate. The layout is picked from the details box, so it matches the
                // query that was just run.
                v.BeginDataUpdate();
                Gc.DataSource = dt;

                if (ChkDetails.Checked) SetupDetailsGridAppearance();
                else SetupGridAppearance();

                MelroliaUiPerformanceHelper.SafeBestFitColumns(v, minWidth: 100);

                v.EndDataUpdate();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged under the reporting category and shown as a generic
                // load error. The grid keeps whatever data it had before.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "Report: Cash Vouchers Load Failed", "RptOpsCashVouchers");

                MessageBox.Show(RalveDor.AppReports.UI.QuNameOf.LANG_FAILED_TO_LOAD_DATA, RalveDor.AppReports.UI.QuNameOf.LANG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (_overlay != null) SplashScreenManager.CloseOverlayForm(_overlay);
                _overlay = null;
                SetUiBusy(false);
            }
        }

        /// <summary>
        /// Sets numeric money formatting and right-side alignment on one column of the main view.
        /// Nothing happens if the column has not been added.
        /// </summary>
        private void FormatMoneyColumn(string fieldName)
        {
            var c = (Gc.MainView as GridView)?.Columns[fieldName];
            if (c == null) return;

            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            c.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }

        private void AddColumnSummary(string fieldName, string summaryDec)
        {
            var view = Gc.MainView as GridView;
            var c = view?.Columns[fieldName];
            if (c == null) return;

            // Clearing first makes sure that a repeated layout rebuild leaves a single Sum item,
            // formatted with the given decimal spec such as F3.
            c.Summary.Clear();
            c.Summary.Add(new DevExpress.XtraGrid.GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, fieldName,
                MelroliaMoneyPrint.SummaryFormat(summaryDec)));
        }

        #endregion

        #region SetupDetailsGridAppearance
        /// <summary>
        /// Builds the line-level layout, with account, line amount and opposite account per row.
        /// LineAmount is the only amount column, and it is formatted and summed here inline.
        /// </summary>
        private void SetupDetailsGridAppearance()
        {
            if (!(Gc.MainView is GridView v)) return;

            v.BeginUpdate();
            v.Columns.Clear();
            ApplyGridBaseStyle(v);
            v.Columns.AddVisible("VouDate", RalveDor.AppReports.UI.QuNameOf.LANG_DATE).DisplayFormat.FormatString = "yyyy-MM-dd";
            v.Columns["VouDate"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            v.Columns.AddVisible("VouNum", RalveDor.AppReports.UI.QuNameOf.LANG_NUMBER_45);
            v.Columns.AddVisible("VouTypeName", RalveDor.AppReports.UI.QuNameOf.LANG_REC_OR_PAY);
            v.Columns.AddVisible("VouDesc", RalveDor.AppReports.UI.QuNameOf.LANG_DESC);
            v.Columns.AddVisible("AccName", RalveDor.AppReports.UI.QuNameOf.LANG_ACC_NAME_36);
            v.Columns.AddVisible("LineAmount", RalveDor.AppReports.UI.QuNameOf.LANG_AMOUNT_45);
            v.Columns.AddVisible("OppAccName", RalveDor.AppReports.UI.QuNameOf.LANG_OPP_ACC_NAME);
            v.Columns.AddVisible("F_FullName", RalveDor.AppReports.UI.QuNameOf.LANG_USER_28);
            // Amount formatting

            var amtCol = v.Columns["LineAmount"];
            // The column is read right after AddVisible created it, so the lookup finds it.
            amtCol.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            amtCol.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            amtCol.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            amtCol.Summary.Clear();
            amtCol.Summary.Add(new DevExpress.XtraGrid.GridColumnSummaryItem(
                DevExpress.Data.SummaryItemType.Sum,
                "LineAmount",
                MelroliaMoneyPrint.SummaryFormat("F3")));

            MelroliaUiPerformanceHelper.SafeBestFitColumns(v, minWidth: 100);
            v.EndUpdate();
        }
        #endregion

        #region UI Busy, Entity
        /// <summary>
        /// Takes the load and print buttons and every filter input out of use while a load runs.
        /// LoadDataAsync's finally block calls it with false.
        /// </summary>
        private void SetUiBusy(bool busy)
        {
            BtnLoad.Enabled = !busy;
            BtnPrint.Enabled = !busy;

            LkpType.Enabled = !busy;
            LkpCashBox.Enabled = !busy;
            LkpAcc.Enabled = !busy;
            LkpUser.Enabled = !busy;
            TxtDateFrom.Enabled = !busy;
            TxtDateTo.Enabled = !busy;
            ChkDetails.Enabled = !busy;
        }

        /// <summary>
        /// ID is nullable so the "all" row of the type lookup can carry null.
        /// </summary>
        public class IdNameNullable { public int? ID { get; set; } public string Name { get; set; } }
        #endregion

        /// <summary>
        /// Joins the mode label (detailed or collective) with one "label + text" part for each
        /// lookup whose Text is not blank, using the separator constant between parts. With only a
        /// cash box chosen, the result has two parts: the mode label and the fund label followed by
        /// the cash box text.
        /// </summary>
        private string BuildSubTitle()
        {
            var parts = new List<string>();

            parts.Add(ChkDetails.Checked ? RalveDor.AppReports.UI.QuNameOf.LANG_DETAILED : RalveDor.AppReports.UI.QuNameOf.LANG_COLLECTIVE);

            if (!string.IsNullOrWhiteSpace(LkpType.Text))
                parts.Add(RalveDor.AppReports.UI.QuNameOf.LANG_TYPE_COLON + LkpType.Text);

            if (!string.IsNullOrWhiteSpace(LkpCashBox.Text))
                parts.Add(RalveDor.AppReports.UI.QuNameOf.LANG_FUND_COLON + LkpCashBox.Text);

            if (!string.IsNullOrWhiteSpace(LkpAcc.Text))
                parts.Add(RalveDor.AppReports.UI.QuNameOf.LANG_ACCOUNT_COLON + LkpAcc.Text);

            if (!string.IsNullOrWhiteSpace(LkpUser.Text))
                parts.Add(RalveDor.AppReports.UI.QuNameOf.LANG_USER_COLON + LkpUser.Text);

            return string.Join(RalveDor.AppReports.UI.QuNameOf.LANG_SPACE_PIPE_SPACE, parts);
        }

        /// <summary>
        /// Cancels any pending load before the form closes, so a load that has not queried yet ends
        /// through its OperationCanceledException path.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
    }
}
