/*
 * Shows a general ledger report in a right-to-left form with a grouped grid, then prints it or
 * exports it to PDF or other grid formats. On Load the account and category lookups are filled.
 * BtnLoad, or a change to the hide-zero check box after a first load, runs LoadReportDataAsync.
 * That method queries KashfHisab on a worker thread and stores the DataSet in _reportData and its
 * table in _dataSource. The grid handlers for sorting, row numbering, group captions and row
 * styles all index into _dataSource by list source row, so it must stay the table bound to Gc.
 * Print and PDF export build an XtraReport from _reportData, using dFrom and dTo from the last
 * load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.AppForms.Common;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using DevExpress.XtraReports.UI;
using DevExpress.XtraSplashScreen;
using Localization2;

namespace RalveDor.AppReports.Accounts
{
    public class RptGeneralLedger : XtraForm
    {
        /// <summary>
        /// Token source for the running load. Each new load cancels the previous source, and so
        /// does closing the form.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Overlay shown over the grid during a load or PDF save. It is closed and cleared in those
        /// methods' finally blocks.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Full result of the last load. The report builder and the info label read it, including
        /// its ExtendedProperties.
        /// </summary>
        private DataSet _reportData;
        /// <summary>
        /// Table bound to Gc. The custom grid handlers read rows from it by list source index. When
        /// the load returns no table it is null, and when the table has no rows it is that empty
        /// table.
        /// </summary>
        private DataTable _dataSource;
        /// <summary>
        /// Start and end dates of the last load that passed the range check, with time cut off. The
        /// report builder and the PDF file name use them.
        /// </summary>
        private DateTime dFrom;
        private DateTime dTo;

        private System.ComponentModel.IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private DateEdit TxtDateFrom;
        private DateEdit TxtDateTo;
        private GridLookUpEdit LkpAcc;
        private GridView gridLookUpEdit1View;
        private SimpleButton BtnLoad;
        private LookUpEdit LkpAccountCat;
        private CheckEdit ChkIncludeChildren;
        private CheckEdit ChkHideZeroAccounts;
        private SimpleButton BtnPrint;
        private SimpleButton BtnExport;
        private SimpleButton BtnExportPdf;
        private LabelControl LblReportInfo;
        private GridControl Gc;
        private GridView Gv;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutControlItem1;
        private LayoutControlItem layoutControlItem2;
        private LayoutControlItem layoutControlItem3;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem layoutControlItem7;
        private LayoutControlItem layoutControlItem8;
        private LayoutControlItem layoutControlItem9;
        private LayoutControlItem layoutControlItem10;
        private LayoutControlItem layoutControlItem11;
        private LayoutControlItem layoutControlItem12;

        private readonly CompanyInfo _companyInfo = new CompanyInfo();
        private readonly AccountCategory xAccountCategory = new AccountCategory();
        private readonly Account xAccount = new Account();
        /// <summary>
        /// Stays true until the constructor finishes. Setting ChkHideZeroAccounts.Checked there
        /// raises CheckedChanged, and this flag keeps that event from starting a load.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// Set-up order matters. InitializeComponent creates the controls, and ConfigureGrid then
        /// replaces the grid columns. The check boxes are set last, while _isInitializing still
        /// blocks their handler.
        /// </summary>
        public RptGeneralLedger()
        {
            InitializeComponent();
            // Hides the layout item that holds BtnExportPdf. PDF output is still reachable from
            // BtnExport when the user picks the PDF format.
            layoutControlItem11.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo, 0, null);
            ConfigureGrid();
            ChkHideZeroAccounts.Checked = true;
            ChkIncludeChildren.Checked = true;
            _isInitializing = false;
        }

        /// <summary>
        /// The xAccount call runs before LoadAccounts, which binds xAccount.Dt_Get_LkpAcc as the
        /// lookup's data source. UpdateReportInfo(null) then fills the label before any report data
        /// exists.
        /// </summary>
        private void RptGeneralLedger_Load(object sender, EventArgs e)
        {
            xAccount.Data_Get_LkpAcc_All_Sub(null, false, false);
            LoadAccountCategories();
            LoadAccounts();
            UpdateReportInfo(null);
        }

        /// <summary>
        /// Binds the category lookup and sets captions or hides columns. Each step only runs if
        /// PopulateColumns produced a column with that field name, so a missing column is skipped
        /// rather than throwing.
        /// </summary>
        private void LoadAccountCategories()
        {
            xAccountCategory.Data_Get_Lkp();
            LkpAccountCat.Properties.AllowNullInput = DefaultBoolean.True;
            LkpAccountCat.Properties.NullText = UiStrings.EmptyValueText();
            LkpAccountCat.Properties.NullValuePrompt = UiStrings.EmptyValueText();
            LkpAccountCat.Properties.DataSource = xAccountCategory.Dt_Get_Lkp;
            LkpAccountCat.Properties.DisplayMember = UiStrings.DAt();
            LkpAccountCat.Properties.ValueMember = UiStrings.CPv();
            LkpAccountCat.Properties.PopulateColumns();
            if (LkpAccountCat.Properties.Columns[UiStrings.DSf()] != null)
            {
                LkpAccountCat.Properties.Columns[UiStrings.DSf()].Caption = UiStrings.dti();
            }
            if (LkpAccountCat.Properties.Columns[UiStrings.DAt()] != null)
            {
                LkpAccountCat.Properties.Columns[UiStrings.DAt()].Caption = UiStrings.dtJ();
            }
            if (LkpAccountCat.Properties.Columns[UiStrings.CPv()] != null)
            {
                LkpAccountCat.Properties.Columns[UiStrings.CPv()].Visible = false;
            }
            if (LkpAccountCat.Properties.Columns[UiStrings.CWV()] != null)
            {
                LkpAccountCat.Properties.Columns[UiStrings.CWV()].Visible = false;
            }
            if (LkpAccountCat.Properties.Columns[UiStrings.dhy()] != null)
            {
                LkpAccountCat.Properties.Columns[UiStrings.dhy()].Visible = false;
            }
            LkpAccountCat.Properties.SearchMode = SearchMode.AutoComplete;
            // Auto-complete searches the column at index 1 of the populated columns.
            LkpAccountCat.Properties.AutoSearchColumnIndex = 1;
        }

        /// <summary>
        /// Configures the account grid lookup: null input, an immediate popup and the value and
        /// display members. After PopulateViewColumns it renames or hides popup columns, again only
        /// those that exist.
        /// </summary>
        private void LoadAccounts()
        {
            LkpAcc.Properties.AllowNullInput = DefaultBoolean.True;
            LkpAcc.Properties.NullText = UiStrings.EmptyValueText();
            LkpAcc.Properties.NullValuePrompt = UiStrings.EmptyValueText();
            LkpAcc.Properties.ValidateOnEnterKey = true;
            LkpAcc.Properties.BestFitMode = BestFitMode.BestFitResizePopup;
            LkpAcc.Properties.ImmediatePopup = true;
            LkpAcc.Properties.DataSource = xAccount.Dt_Get_LkpAcc;
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);
            LkpAcc.Properties.DisplayMember = UiStrings.aa();
            LkpAcc.Properties.ValueMember = UiStrings.ey();
            LkpAcc.Properties.PopulateViewColumns();
            AccountLookupUiHelper.ApplyCompactAccountLookup(LkpAcc, false);
            LkpAcc.Properties.TextEditStyle = TextEditStyles.Standard;

            GridView view = LkpAcc.Properties.View;
            if (view != null)
            {
                if (view.Columns[UiStrings.ey()] != null)
                {
                    view.Columns[UiStrings.ey()].Visible = false;
                }
                if (view.Columns[UiStrings.z()] != null)
                {
                    view.Columns[UiStrings.z()].Caption = UiStrings.DCK();
                }
                if (view.Columns[UiStrings.aa()] != null)
                {
                    view.Columns[UiStrings.aa()].Caption = UiStrings.aB();
                }
                if (view.Columns[UiStrings.DAt()] != null)
                {
                    view.Columns[UiStrings.DAt()].Caption = UiStrings.DCk();
                }
                // Each field name in this list is hidden in the popup if it is present, and
                // skipped otherwise.
                foreach (string fieldName in new string[] { UiStrings.ac(), UiStrings.ad(), UiStrings.iW(), UiStrings.iw(), UiStrings.DDb(), UiStrings.ByJ(), UiStrings.CPs() })
                {
                    if (view.Columns[fieldName] != null)
                    {
                        view.Columns[fieldName].Visible = false;
                    }
                }
                view.OptionsView.ShowGroupPanel = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
            }
        }

        /// <summary>
        /// Backspace clears the whole lookup value instead of deleting one character. Handled and
        /// SuppressKeyPress stop the editor from also processing the key. Other keys pass through
        /// untouched.
        /// </summary>
        private void ClearLookupOnBackspace(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Back)
            {
                BaseEdit edit = sender as BaseEdit;
                if (edit != null)
                {
                    edit.EditValue = null;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }
        }

        private void LkpAcc_KeyDown(object sender, KeyEventArgs e)
        {
            ClearLookupOnBackspace(sender, e);
        }

        private void LkpAccountCat_KeyDown(object sender, KeyEventArgs e)
        {
            ClearLookupOnBackspace(sender, e);
        }

        /// <summary>
        /// Sets near alignment for cell and header text of an amount column. A null column is
        /// ignored.
        /// </summary>
        private void ApplyAmountAlignment(GridColumn column)
        {
            if (column == null)
            {
                return;
            }
            column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Near;
            column.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Near;
            column.AppearanceHeader.TextOptions.VAlignment = VertAlignment.Center;
        }

        /// <summary>
        /// Rebuilds Gv from scratch: it clears designer columns, group summaries and sorting, then
        /// adds bound, hidden and unbound columns. The grid is grouped by the column named
        /// UiStrings.ey() and sorted by colLineOrder within each group. Handlers are removed before
        /// being added, so calling this again does not attach them twice. The finally block applies
        /// the RTL layout helper and ends the update even if a step throws.
        /// </summary>
        private void ConfigureGrid()
        {
            GridView view = Gv;
            if (view == null)
            {
                return;
            }
            view.BeginUpdate();
            try
            {
                view.Columns.Clear();
                view.GroupSummary.Clear();
                view.SortInfo.Clear();
                view.OptionsBehavior.ReadOnly = true;
                view.OptionsBehavior.Editable = false;
                view.OptionsBehavior.AutoExpandAllGroups = true;
                view.OptionsView.ShowGroupPanel = true;
                view.OptionsView.ColumnAutoWidth = false;
                view.OptionsView.ShowFooter = false;
                view.OptionsView.RowAutoHeight = true;
                view.OptionsView.GroupFooterShowMode = GroupFooterShowMode.Hidden;
                view.OptionsView.ShowGroupedColumns = true;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
                view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
                view.Appearance.HeaderPanel.Font = new Font(UiStrings.IK(), 10.5f, FontStyle.Bold);
                view.Appearance.Row.Font = new Font(UiStrings.IK(), 10f);
                view.Appearance.GroupRow.Font = new Font(UiStrings.IK(), 10.5f, FontStyle.Bold);
                view.ColumnPanelRowHeight = 36;
                view.RowHeight = 28;
                view.GroupRowHeight = 30;

                // Memo editor for the description column. With RowAutoHeight on, long text wraps
                // and makes the row taller.
                RepositoryItemMemoEdit memoEdit = new RepositoryItemMemoEdit();
                Gc.RepositoryItems.Add(memoEdit);

                // Unbound integer column. Gv_CustomUnboundColumnData supplies its values.
                GridColumn colRowNo = view.Columns.AddField(UiStrings.NW());
                colRowNo.Caption = UiStrings.NoHeader();
                colRowNo.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
                colRowNo.Visible = true;
                colRowNo.VisibleIndex = 0;
                colRowNo.Width = 50;
                colRowNo.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
                view.CustomUnboundColumnData -= Gv_CustomUnboundColumnData;
                view.CustomUnboundColumnData += Gv_CustomUnboundColumnData;

                // The fields added as hidden columns stay available by field name to the handlers,
                // for example UiStrings.z() for group captions and cTz for row styles and
                // numbering.
                view.Columns.AddField(UiStrings.z()).Visible = false;

                GridColumn colAccountName = view.Columns.AddVisible(UiStrings.aa(), UiStrings.aB());
                colAccountName.Width = 195;
                colAccountName.VisibleIndex = 1;

                GridColumn colDate = view.Columns.AddVisible(UiStrings.Wy(), UiStrings.wf());
                colDate.Width = 110;
                colDate.VisibleIndex = 2;
                colDate.DisplayFormat.FormatType = FormatType.DateTime;
                colDate.DisplayFormat.FormatString = UiStrings.gv();

                GridColumn colDocument = view.Columns.AddVisible(UiStrings.WY(), UiStrings.Zk());
                colDocument.Width = 90;
                colDocument.VisibleIndex = 3;

                view.Columns.AddField(UiStrings.bFU()).Visible = false;
                view.Columns.AddField(UiStrings.bFt()).Visible = false;

                GridColumn colDescription = view.Columns.AddVisible(UiStrings.Wx(), UiStrings.wd());
                colDescription.Width = 420;
                colDescription.VisibleIndex = 4;
                colDescription.ColumnEdit = memoEdit;

                // The four amount columns get a numeric format here. Gv_CustomColumnDisplayText
                // replaces their text whenever the value parses as a decimal.
                GridColumn colOpening = view.Columns.AddVisible(UiStrings.avg(), UiStrings.DFE());
                colOpening.Width = 120;
                colOpening.VisibleIndex = 5;
                colOpening.DisplayFormat.FormatType = FormatType.Numeric;
                colOpening.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                ApplyAmountAlignment(colOpening);

                GridColumn colDebit = view.Columns.AddVisible(UiStrings.WX(), UiStrings.bfd());
                colDebit.Width = 110;
                colDebit.VisibleIndex = 6;
                colDebit.DisplayFormat.FormatType = FormatType.Numeric;
                colDebit.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                ApplyAmountAlignment(colDebit);

                GridColumn colCredit = view.Columns.AddVisible(UiStrings.Ww(), UiStrings.bfe());
                colCredit.Width = 110;
                colCredit.VisibleIndex = 7;
                colCredit.DisplayFormat.FormatType = FormatType.Numeric;
                colCredit.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                ApplyAmountAlignment(colCredit);

                GridColumn colBalance = view.Columns.AddVisible(UiStrings.WW(), UiStrings.aE());
                colBalance.Width = 120;
                colBalance.VisibleIndex = 8;
                colBalance.DisplayFormat.FormatType = FormatType.Numeric;
                colBalance.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                ApplyAmountAlignment(colBalance);

                GridColumn colBalanceSide = view.Columns.AddVisible(UiStrings.DFj(), UiStrings.aC());
                colBalanceSide.Width = 80;
                colBalanceSide.VisibleIndex = 9;
                colBalanceSide.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;

                view.Columns.AddField(UiStrings.cTz()).Visible = false;
                GridColumn colLineOrder = view.Columns.AddField(UiStrings.bxt());
                colLineOrder.Visible = false;
                view.Columns.AddField(UiStrings.CPv()).Visible = false;
                view.Columns.AddField(UiStrings.DAt()).Visible = false;
                view.Columns.AddField(UiStrings.aEb()).Visible = false;

                // Custom sort mode makes the grid call Gv_CustomColumnSort for this column instead
                // of comparing its values directly.
                GridColumn colAccountKey = view.Columns.AddField(UiStrings.ey());
                colAccountKey.Visible = false;
                colAccountKey.SortMode = ColumnSortMode.Custom;

                // The final argument 1 is the group count, so the first entry (colAccountKey)
                // becomes a grouping and colLineOrder only orders rows inside each group.
                view.SortInfo.ClearAndAddRange(new GridColumnSortInfo[]
                {
                    new GridColumnSortInfo(colAccountKey, DevExpress.Data.ColumnSortOrder.Ascending),
                    new GridColumnSortInfo(colLineOrder, DevExpress.Data.ColumnSortOrder.Ascending)
                }, 1);

                view.CustomColumnSort -= Gv_CustomColumnSort;
                view.CustomColumnSort += Gv_CustomColumnSort;
                view.RowStyle -= Gv_RowStyle;
                view.RowStyle += Gv_RowStyle;
                view.CustomColumnDisplayText -= Gv_CustomColumnDisplayText;
                view.CustomColumnDisplayText += Gv_CustomColumnDisplayText;
                view.CustomDrawGroupRow -= Gv_CustomDrawGroupRow;
                view.CustomDrawGroupRow += Gv_CustomDrawGroupRow;
            }
            finally
            {
                ArabicReportLayoutHelper.ApplyGridLayout(view);
                view.EndUpdate();
            }
        }

        /// <summary>
        /// Orders the ey() grouping column by the text in column z() of the underlying rows,
        /// compared ordinally. When that text ties, it falls back to the integer ey() values. For
        /// example, "10" sorts before "9" because '1' is less than '9'. For equal z() text, values
        /// 3 and 12 order as 3 then 12. Any other column, a missing table or column, or an
        /// out-of-range row index leaves the default sort in place.
        /// </summary>
        private void Gv_CustomColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            if (e.Column == null || e.Column.FieldName != UiStrings.ey() || _dataSource == null || !_dataSource.Columns.Contains(UiStrings.z()))
            {
                return;
            }
            int rowIndex1 = e.ListSourceRowIndex1;
            int rowIndex2 = e.ListSourceRowIndex2;
            if (rowIndex1 < 0 || rowIndex2 < 0 || rowIndex1 >= _dataSource.Rows.Count || rowIndex2 >= _dataSource.Rows.Count)
            {
                return;
            }
            string code1 = Convert.ToString(_dataSource.Rows[rowIndex1][UiStrings.z()]) ?? UiStrings.EmptyValueText();
            string code2 = Convert.ToString(_dataSource.Rows[rowIndex2][UiStrings.z()]) ?? UiStrings.EmptyValueText();
            int result = string.CompareOrdinal(code1, code2);
            if (result == 0)
            {
                result = ToInt(e.Value1).CompareTo(ToInt(e.Value2));
            }
            e.Result = result;
            e.Handled = true;
        }

        /// <summary>
        /// Returns the value parsed as an int, or 0 for null, DBNull or text that is not an
        /// integer. Such rows therefore sort together at 0 in the tie-break.
        /// </summary>
        private static int ToInt(object value)
        {
            int number;
            if (value != null && value != DBNull.Value && int.TryParse(Convert.ToString(value), out number))
            {
                return number;
            }
            return 0;
        }

        /// <summary>
        /// Builds the group caption from the first data row of the group: codeText, the separator,
        /// then nameText. When codeText is blank, only nameText is shown. Null or DBNull cells
        /// become the empty value text.
        /// </summary>
        private void Gv_CustomDrawGroupRow(object sender, RowObjectCustomDrawEventArgs e)
        {
            GridGroupRowInfo info = e.Info as GridGroupRowInfo;
            GridView view = sender as GridView;
            if (info == null || view == null)
            {
                return;
            }
            int dataRowHandle = view.GetDataRowHandleByGroupRowHandle(info.RowHandle);
            object code = view.GetRowCellValue(dataRowHandle, UiStrings.z());
            object name = view.GetRowCellValue(dataRowHandle, UiStrings.aa());
            string codeText = code == null || code == DBNull.Value ? UiStrings.EmptyValueText() : code.ToString();
            string nameText = name == null || name == DBNull.Value ? UiStrings.EmptyValueText() : name.ToString();
            info.GroupText = string.IsNullOrWhiteSpace(codeText) ? nameText : codeText + UiStrings.PayTypeSeparator() + nameText;
        }

        /// <summary>
        /// Fills the unbound number column. A row gets its list source index plus one only when its
        /// cTz value equals UiStrings.aKC(); every other row gets null. Numbers follow table
        /// position, not position within a group. For example, if rows 0 and 1 are of another type
        /// and row 2 matches, row 2 shows 3.
        /// </summary>
        private void Gv_CustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
        {
            if (!e.IsGetData || e.Column == null || e.Column.FieldName != UiStrings.NW() || _dataSource == null)
            {
                return;
            }
            // An index outside the table, or a table without the cTz column, yields an empty cell
            // rather than an exception.
            if (e.ListSourceRowIndex < 0 || e.ListSourceRowIndex >= _dataSource.Rows.Count || !_dataSource.Columns.Contains(UiStrings.cTz()))
            {
                e.Value = null;
                return;
            }
            object rowType = _dataSource.Rows[e.ListSourceRowIndex][UiStrings.cTz()];
            string rowTypeText = rowType != DBNull.Value
                ? Convert.ToString(rowType) ?? UiStrings.EmptyValueText()
                : UiStrings.EmptyValueText();
            e.Value = rowTypeText == UiStrings.aKC() ? (object)(e.ListSourceRowIndex + 1) : null;
        }

        /// <summary>
        /// Null and DBNull become the empty value text in every column. In the four amount columns,
        /// a value that parses as a decimal shows the empty marker when it is zero, and the DHo
        /// format otherwise. A value that does not parse keeps the grid's own text.
        /// </summary>
        private void Gv_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Value == null || e.Value == DBNull.Value)
            {
                e.DisplayText = UiStrings.EmptyValueText();
                return;
            }
            string fieldName = e.Column.FieldName;
            if (fieldName == UiStrings.avg() || fieldName == UiStrings.WX() || fieldName == UiStrings.Ww() || fieldName == UiStrings.WW())
            {
                decimal amount;
                // Parses the value's string form with the current culture.
                if (decimal.TryParse(e.Value.ToString(), out amount))
                {
                    e.DisplayText = amount == decimal.Zero ? UiStrings.EmptyMarker() : string.Format(UiStrings.DHo(), amount);
                }
            }
        }

        /// <summary>
        /// Bolds and colors rows whose cTz value is bDR() or TotalField(). HighPriority lets these
        /// colors win over the view's other row appearances. Negative handles, which are group
        /// rows, are skipped.
        /// </summary>
        private void Gv_RowStyle(object sender, RowStyleEventArgs e)
        {
            GridView view = sender as GridView;
            if (view == null || e.RowHandle < 0)
            {
                return;
            }
            string rowType = Convert.ToString(view.GetRowCellValue(e.RowHandle, UiStrings.cTz())) ?? UiStrings.EmptyValueText();
            if (rowType == UiStrings.bDR())
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(245, 245, 245);
                e.Appearance.ForeColor = Color.FromArgb(60, 60, 60);
                e.HighPriority = true;
                return;
            }
            if (rowType == UiStrings.TotalField())
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                e.Appearance.BackColor = Color.FromArgb(221, 235, 247);
                e.Appearance.ForeColor = Color.FromArgb(31, 78, 121);
                e.HighPriority = true;
            }
        }

        /// <summary>
        /// Click entry point for loading. Exceptions from the load are reported through the UI
        /// guard rather than escaping the async void handler.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            try
            {
                await LoadReportDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.lHs(), UiStrings.aHK(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Reloads only after the form handle exists, the account lookup is bound and a load has
        /// already produced _dataSource. An empty table counts as loaded, so toggling after an
        /// empty result still reloads. ChkIncludeChildren has no such handler, so its change only
        /// applies on the next load.
        /// </summary>
        private async void ChkHideZeroAccounts_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (_isInitializing || !IsHandleCreated || LkpAcc.Properties.DataSource == null)
                {
                    return;
                }
                if (_dataSource != null)
                {
                    await LoadReportDataAsync();
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.lNg(), UiStrings.aHK(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Reads the filters on the UI thread, runs the ledger query on the thread pool, then binds
        /// the result to Gc. An end date before the start date shows a warning and returns before
        /// any field changes. Lookup values that do not parse as int are sent as null, meaning no
        /// filter. The controls are disabled and the overlay shown until the finally block, which
        /// also runs on the early returns.
        /// </summary>
        private async Task LoadReportDataAsync()
        {
            DateTime fromDate = TxtDateFrom.DateTime.Date;
            DateTime toDate = TxtDateTo.DateTime.Date;
            if (toDate < fromDate)
            {
                MessageBox.Show(UiStrings.dtT(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            dFrom = fromDate;
            dTo = toDate;

            int? accId = null;
            int parsedAccId;
            if (LkpAcc.EditValue != null && int.TryParse(LkpAcc.EditValue.ToString(), out parsedAccId))
            {
                accId = parsedAccId;
            }

            int? catId = null;
            int parsedCatId;
            if (LkpAccountCat.EditValue != null && int.TryParse(LkpAccountCat.EditValue.ToString(), out parsedCatId))
            {
                catId = parsedCatId;
            }

            bool includeChildren = ChkIncludeChildren.Checked;
            bool hideZero = ChkHideZeroAccounts.Checked;

            // Cancels any previous load and starts a new token. The token is only checked at the
            // start of the worker lambda and by Task.Run before it starts, so a query already
            // running continues to the end.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken cancellationToken = _cts.Token;

            SetControlsEnabled(false);
            _overlay = SplashScreenManager.ShowOverlayForm(Gc);
            try
            {
                try
                {
                    // The lambda reads the dFrom and dTo fields, which were set just above.
                    _reportData = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        KashfHisab kashfHisab = new KashfHisab();
                        return kashfHisab.GetGeneralLedgerReportData(dFrom, dTo, accId, includeChildren, catId, hideZero, false, 7, null, null, false);
                    }, cancellationToken);

                    // With no result or no expected table, the grid is cleared and a message is
                    // shown in the label. In this case _dataSource becomes null, so a later
                    // hide-zero toggle will not reload.
                    if (_reportData == null || !_reportData.Tables.Contains(UiStrings.DFa()))
                    {
                        _dataSource = null;
                        Gc.DataSource = null;
                        UpdateReportInfo(UiStrings.iYA());
                        return;
                    }

                    _dataSource = _reportData.Tables[UiStrings.DFa()];
                    if (_dataSource == null || _dataSource.Rows.Count == 0)
                    {
                        Gc.DataSource = null;
                        UpdateReportInfo(UiStrings.iYA());
                        return;
                    }

                    GridView view = Gv;
                    // BeginDataUpdate delays grid refreshes while the source is bound, groups are
                    // expanded and columns are fitted. EndDataUpdate in the finally block always
                    // follows.
                    view.BeginDataUpdate();
                    try
                    {
                        Gc.DataSource = _dataSource;
                        view.ExpandAllGroups();
                        MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.lOp(), 150);
                    }
                    finally
                    {
                        view.EndDataUpdate();
                    }
                    UpdateReportInfo(null);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.lOQ(), UiStrings.aHK(), null, UiStrings.lOq(), null, null, null, MelroliaErrorSeverity.Error);
                    MessageBox.Show(UiStrings.lOR(), UiStrings.ak(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            finally
            {
                if (_overlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_overlay);
                }
                _overlay = null;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Turns every filter and action control on or off together, so no new load or export can
        /// start while work is running.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            BtnExportPdf.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
            LkpAcc.Enabled = enabled;
            LkpAccountCat.Enabled = enabled;
            ChkIncludeChildren.Enabled = enabled;
            ChkHideZeroAccounts.Enabled = enabled;
        }

        /// <summary>
        /// Non-blank text replaces the label as is. Otherwise the label shows the date range, then
        /// the account and category only if selected, the two check box notes when checked, and a
        /// data note. The data note names the bFF extended property when it is non-blank and adds
        /// the dtn text only when the dtm property is a boxed true. Any other type or value counts
        /// as false.
        /// </summary>
        private void UpdateReportInfo(string info = null)
        {
            if (!string.IsNullOrWhiteSpace(info))
            {
                LblReportInfo.Text = info;
                return;
            }
            string accountText = LkpAcc.EditValue != null ? string.Concat(UiStrings.dtj(), LkpAcc.Text) : UiStrings.EmptyValueText();
            string categoryText = LkpAccountCat.EditValue != null ? string.Concat(UiStrings.La(), LkpAccountCat.Text) : UiStrings.EmptyValueText();
            string childrenText = ChkIncludeChildren.Checked ? UiStrings.dtK() : UiStrings.EmptyValueText();
            string hideZeroText = ChkHideZeroAccounts.Checked ? UiStrings.dtk() : UiStrings.EmptyValueText();
            string dataText = UiStrings.EmptyValueText();
            if (_reportData != null)
            {
                string source = Convert.ToString(_reportData.ExtendedProperties[UiStrings.bFF()]) ?? UiStrings.EmptyValueText();
                dataText = string.IsNullOrWhiteSpace(source) ? UiStrings.dtM() : string.Concat(UiStrings.dtL(), source, UiStrings.dtl());
                object flag = _reportData.ExtendedProperties[UiStrings.dtm()];
                bool isFlagSet = flag is bool && (bool)flag;
                dataText += isFlagSet ? UiStrings.dtn() : UiStrings.dtN();
            }
            LblReportInfo.Text = string.Concat(new string[]
            {
                UiStrings.dtO(),
                MelroliaFormats.FormatDate(TxtDateFrom.DateTime),
                UiStrings.aYe(),
                MelroliaFormats.FormatDate(TxtDateTo.DateTime),
                accountText,
                categoryText,
                childrenText,
                hideZeroText,
                dataText
            });
        }

        /// <summary>
        /// Cancels a pending load before closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Needs loaded, non-empty data. A template of None means the user cancelled the choice.
        /// The report is disposed when Preview returns.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                if (_reportData == null || _dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(UiStrings.dCY(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                ReportTemplate2 template = AskTemplate();
                if (template == ReportTemplate2.None)
                {
                    return;
                }
                using (XtraReport report = BuildReport(template))
                {
                    MelroliaReportLaunch.Preview(report, UiStrings.BlL());
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.dto(), UiStrings.aHK(), null, UiStrings.dtP(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(UiStrings.Dae(), UiStrings.dtp(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Needs a non-empty _dataSource and export permission. If PDF is chosen, it also needs
        /// _reportData and goes to SaveReportPdfAsync with the template chosen in the dialog. Any
        /// other format exports the grid control itself through ClsMain with that format.
        /// </summary>
        private async void BtnExport_Click(object sender, EventArgs e)
        {
            try
            {
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(UiStrings.dOn(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                if (!MelroliaPrintCenterService.EnsureCanExport(this, null))
                {
                    return;
                }
                MelroliaPrintChoiceResult choice = MelroliaPrintChoiceDialog.AskExport(this, MelroliaPrintTemplate.Official, null, Text, new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });
                if (choice.IsCancelled)
                {
                    return;
                }
                if (choice.Format == MelroliaExportFormat.Pdf)
                {
                    if (_reportData == null)
                    {
                        MessageBox.Show(UiStrings.dOn(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    await SaveReportPdfAsync(choice.TemplateAs<ReportTemplate2>());
                    return;
                }
                ClsMain.Instance.ExportToExel(Text, Gc, this, null, null, null, null, null, null, null, null, null, choice.Format, null, null, MelroliaPrintTemplate.Analytical, MelroliaExportFormats.Grid, null);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.lOl(), UiStrings.aHK(), null, UiStrings.lOM(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(UiStrings.lOm(), UiStrings.aLy(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Same data checks as printing, then asks for a template and saves a PDF. A template of
        /// None means the user cancelled.
        /// </summary>
        private async void BtnExportPdf_Click(object sender, EventArgs e)
        {
            try
            {
                if (_reportData == null || _dataSource == null || _dataSource.Rows.Count == 0)
                {
                    MessageBox.Show(UiStrings.dOn(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                ReportTemplate2 template = AskTemplate();
                if (template == ReportTemplate2.None)
                {
                    return;
                }
                await SaveReportPdfAsync(template);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.lmW(), UiStrings.aHK(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Builds the suggested file name from the template and the dates of the last load.
        /// Cancelling the save dialog returns before the overlay is shown, but the outer finally
        /// still re-enables the controls. The PDF is built and written on the thread pool. Failures
        /// are logged and shown by the inner catch, and the outer finally always closes the
        /// overlay.
        /// </summary>
        private async Task SaveReportPdfAsync(ReportTemplate2 template)
        {
            try
            {
                try
                {
                    using (SaveFileDialog saveDialog = new SaveFileDialog())
                    {
                        saveDialog.Filter = UiStrings.cZb();
                        saveDialog.Title = UiStrings.cZC();
                        saveDialog.FileName = template == ReportTemplate2.Official
                            ? string.Format(UiStrings.lOn(), dFrom, dTo)
                            : string.Format(UiStrings.lON(), dFrom, dTo);
                        if (saveDialog.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }
                        SetControlsEnabled(false);
                        _overlay = SplashScreenManager.ShowOverlayForm(Gc);
                        await Task.Run(() => ExportReportToPdf(saveDialog.FileName, template));
                        MessageBox.Show(UiStrings.lNA(), UiStrings.cZD(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.lOO(), UiStrings.aHK(), null, UiStrings.lOo(), null, null, null, MelroliaErrorSeverity.Error);
                    MessageBox.Show(UiStrings.lOP(), UiStrings.cZG(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            finally
            {
                if (_overlay != null)
                {
                    SplashScreenManager.CloseOverlayForm(_overlay);
                }
                _overlay = null;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Starts the template dialog at Official. Callers treat None as a cancelled choice.
        /// </summary>
        private ReportTemplate2 AskTemplate()
        {
            return MelroliaPrintChoiceDialog.AskTemplate<ReportTemplate2>(this, ReportTemplate2.Official, null, null);
        }

        /// <summary>
        /// Builds the statement from _reportData. The template's int value (Analytical 1, Official
        /// 2) goes to StatementPrintRequest.FromFormTemplate, together with the loaded dates and
        /// the company name from the application settings.
        /// </summary>
        private XtraReport BuildReport(ReportTemplate2 template)
        {
            return GeneralLedgerStatementReportBuilder.Build(_reportData, new GeneralLedgerPrintRequest(StatementPrintRequest.FromFormTemplate((int)template), dFrom, dTo, global::App.AppSettings2.Default.ComName));
        }

        /// <summary>
        /// Builds a package report from its arguments alone through
        /// FinancialStatementPackageReports. It does not read any of this form's fields or
        /// controls.
        /// </summary>
        public XtraReport CreatePackageReport(DateTime fromDate, DateTime toDate, int costCenterId, bool official, bool includeClosingEntries, int fiscalYearId = 0)
        {
            return FinancialStatementPackageReports.CreateGeneralLedgerReport(fromDate, toDate, costCenterId, official, includeClosingEntries, fiscalYearId);
        }

        /// <summary>
        /// Runs on a worker thread. It applies the print center output guards, writes the PDF to
        /// the given path and disposes the report.
        /// </summary>
        private void ExportReportToPdf(string fileName, ReportTemplate2 template)
        {
            using (XtraReport report = BuildReport(template))
            {
                MelroliaPrintCenterService.ApplyOutputGuards(report, UiStrings.BlL());
                report.ExportToPdf(fileName, null);
            }
        }

        /// <summary>
        /// Disposes the designer container, then the base form.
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
        /// Designer layout: the filter group on top, then the info label, then the grid.
        /// AcceptButton makes Enter trigger BtnLoad. Only ChkHideZeroAccounts, the buttons and the
        /// two lookups' KeyDown events are wired here. The grid options set here are replaced by
        /// ConfigureGrid.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            LblReportInfo = new LabelControl();
            ChkHideZeroAccounts = new CheckEdit();
            BtnExportPdf = new SimpleButton();
            BtnExport = new SimpleButton();
            BtnPrint = new SimpleButton();
            Gc = new GridControl();
            Gv = new GridView();
            TxtDateFrom = new DateEdit();
            TxtDateTo = new DateEdit();
            LkpAcc = new GridLookUpEdit();
            gridLookUpEdit1View = new GridView();
            BtnLoad = new SimpleButton();
            LkpAccountCat = new LookUpEdit();
            ChkIncludeChildren = new CheckEdit();
            Root = new LayoutControlGroup();
            layoutControlGroup1 = new LayoutControlGroup();
            layoutControlItem10 = new LayoutControlItem();
            layoutControlItem9 = new LayoutControlItem();
            layoutControlItem4 = new LayoutControlItem();
            layoutControlItem3 = new LayoutControlItem();
            layoutControlItem6 = new LayoutControlItem();
            layoutControlItem8 = new LayoutControlItem();
            layoutControlItem5 = new LayoutControlItem();
            layoutControlItem11 = new LayoutControlItem();
            layoutControlItem1 = new LayoutControlItem();
            layoutControlItem2 = new LayoutControlItem();
            layoutControlItem12 = new LayoutControlItem();
            layoutControlItem7 = new LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)ChkHideZeroAccounts.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpAcc.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridLookUpEdit1View).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpAccountCat.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChkIncludeChildren.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem10).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem9).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem4).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem6).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem8).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem11).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(LblReportInfo);
            layoutControl1.Controls.Add(ChkHideZeroAccounts);
            layoutControl1.Controls.Add(BtnExportPdf);
            layoutControl1.Controls.Add(BtnExport);
            layoutControl1.Controls.Add(BtnPrint);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Controls.Add(TxtDateFrom);
            layoutControl1.Controls.Add(TxtDateTo);
            layoutControl1.Controls.Add(LkpAcc);
            layoutControl1.Controls.Add(BtnLoad);
            layoutControl1.Controls.Add(LkpAccountCat);
            layoutControl1.Controls.Add(ChkIncludeChildren);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = UiStrings.Hr();
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new Size(1180, 780);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = UiStrings.Hr();
            // 
            // LblReportInfo
            // 
            LblReportInfo.Appearance.Font = new Font(UiStrings.WK(), 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0);
            LblReportInfo.Appearance.Options.UseFont = true;
            LblReportInfo.Appearance.Options.UseTextOptions = true;
            LblReportInfo.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            LblReportInfo.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            LblReportInfo.Location = new Point(18, 136);
            LblReportInfo.Name = UiStrings.cZg();
            LblReportInfo.Size = new Size(1144, 34);
            LblReportInfo.StyleController = layoutControl1;
            LblReportInfo.TabIndex = 31;
            LblReportInfo.Text = UiStrings.DFo();
            // 
            // ChkHideZeroAccounts
            // 
            ChkHideZeroAccounts.Location = new Point(22, 43);
            ChkHideZeroAccounts.Name = UiStrings.dcx();
            ChkHideZeroAccounts.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            ChkHideZeroAccounts.Properties.Appearance.Options.UseFont = true;
            ChkHideZeroAccounts.Properties.AutoHeight = false;
            ChkHideZeroAccounts.Properties.Caption = UiStrings.dtQ();
            ChkHideZeroAccounts.Size = new Size(182, 38);
            ChkHideZeroAccounts.StyleController = layoutControl1;
            ChkHideZeroAccounts.TabIndex = 8;
            ChkHideZeroAccounts.CheckedChanged += ChkHideZeroAccounts_CheckedChanged;
            // 
            // BtnExportPdf
            // 
            BtnExportPdf.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            BtnExportPdf.Appearance.Options.UseFont = true;
            BtnExportPdf.Location = new Point(22, 87);
            BtnExportPdf.Name = UiStrings.cZf();
            BtnExportPdf.Size = new Size(316, 30);
            BtnExportPdf.StyleController = layoutControl1;
            BtnExportPdf.TabIndex = 7;
            BtnExportPdf.Text = UiStrings.cZG();
            BtnExportPdf.Click += BtnExportPdf_Click;
            // 
            // BtnExport
            // 
            BtnExport.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new Point(344, 87);
            BtnExport.Name = UiStrings.cUA();
            BtnExport.Size = new Size(263, 30);
            BtnExport.StyleController = layoutControl1;
            BtnExport.TabIndex = 6;
            BtnExport.Text = UiStrings.aLy();
            BtnExport.Click += BtnExport_Click;
            // 
            // BtnPrint
            // 
            BtnPrint.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new Point(613, 87);
            BtnPrint.Name = UiStrings.cUb();
            BtnPrint.Size = new Size(267, 30);
            BtnPrint.StyleController = layoutControl1;
            BtnPrint.TabIndex = 5;
            BtnPrint.Text = UiStrings.dtq();
            BtnPrint.Click += BtnPrint_Click;
            // 
            // Gc
            // 
            Gc.Location = new Point(18, 185);
            Gc.MainView = Gv;
            Gc.Name = UiStrings.cUG();
            Gc.Size = new Size(1144, 577);
            Gc.TabIndex = 4;
            Gc.ViewCollection.AddRange(new BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = UiStrings.cUg();
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new Point(1025, 43);
            TxtDateFrom.Name = UiStrings.cnR();
            TxtDateFrom.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Size = new Size(67, 38);
            TxtDateFrom.StyleController = layoutControl1;
            TxtDateFrom.TabIndex = 0;
            // 
            // TxtDateTo
            // 
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new Point(886, 43);
            TxtDateTo.Name = UiStrings.cnt();
            TxtDateTo.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Size = new Size(67, 38);
            TxtDateTo.StyleController = layoutControl1;
            TxtDateTo.TabIndex = 1;
            // 
            // LkpAcc
            // 
            LkpAcc.Location = new Point(613, 43);
            LkpAcc.Name = UiStrings.Dca();
            LkpAcc.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            LkpAcc.Properties.Appearance.Options.UseFont = true;
            LkpAcc.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpAcc.Properties.NullText = UiStrings.EmptyValueText();
            LkpAcc.Properties.PopupView = gridLookUpEdit1View;
            LkpAcc.Size = new Size(201, 38);
            LkpAcc.StyleController = layoutControl1;
            LkpAcc.TabIndex = 3;
            LkpAcc.KeyDown += LkpAcc_KeyDown;
            // 
            // gridLookUpEdit1View
            // 
            gridLookUpEdit1View.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            gridLookUpEdit1View.Name = UiStrings.cUd();
            gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new Point(886, 87);
            BtnLoad.Name = UiStrings.cUa();
            BtnLoad.Size = new Size(272, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 4;
            BtnLoad.Text = UiStrings.cUB();
            BtnLoad.Click += BtnLoad_Click;
            // 
            // LkpAccountCat
            // 
            LkpAccountCat.Location = new Point(344, 43);
            LkpAccountCat.Name = UiStrings.dth();
            LkpAccountCat.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            LkpAccountCat.Properties.Appearance.Options.UseFont = true;
            LkpAccountCat.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            LkpAccountCat.Properties.NullText = UiStrings.EmptyValueText();
            LkpAccountCat.Size = new Size(197, 38);
            LkpAccountCat.StyleController = layoutControl1;
            LkpAccountCat.TabIndex = 2;
            LkpAccountCat.KeyDown += LkpAccountCat_KeyDown;
            // 
            // ChkIncludeChildren
            // 
            ChkIncludeChildren.Location = new Point(210, 43);
            ChkIncludeChildren.Name = UiStrings.dtR();
            ChkIncludeChildren.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            ChkIncludeChildren.Properties.Appearance.Options.UseFont = true;
            ChkIncludeChildren.Properties.AutoHeight = false;
            ChkIncludeChildren.Properties.Caption = UiStrings.dtr();
            ChkIncludeChildren.Size = new Size(128, 38);
            ChkIncludeChildren.StyleController = layoutControl1;
            ChkIncludeChildren.TabIndex = 9;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup1, layoutControlItem12, layoutControlItem7 });
            Root.Name = UiStrings.hb();
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new Size(1180, 780);
            Root.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.GroupStyle = GroupStyle.Title;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[] { layoutControlItem10, layoutControlItem9, layoutControlItem4, layoutControlItem3, layoutControlItem6, layoutControlItem8, layoutControlItem5, layoutControlItem11, layoutControlItem1, layoutControlItem2 });
            layoutControlGroup1.Location = new Point(0, 0);
            layoutControlGroup1.Name = UiStrings.jH();
            layoutControlGroup1.Size = new Size(1174, 133);
            layoutControlGroup1.Text = UiStrings.cUE();
            // 
            // layoutControlItem10
            // 
            layoutControlItem10.Control = ChkHideZeroAccounts;
            layoutControlItem10.Location = new Point(0, 0);
            layoutControlItem10.Name = UiStrings.hD();
            layoutControlItem10.Size = new Size(188, 44);
            layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            layoutControlItem9.Control = ChkIncludeChildren;
            layoutControlItem9.Location = new Point(188, 0);
            layoutControlItem9.Name = UiStrings.hh();
            layoutControlItem9.Size = new Size(134, 44);
            layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem4.Control = LkpAccountCat;
            layoutControlItem4.Location = new Point(322, 0);
            layoutControlItem4.Name = UiStrings.he();
            layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem4.Size = new Size(269, 44);
            layoutControlItem4.Text = UiStrings.aXP();
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem3.Control = LkpAcc;
            layoutControlItem3.Location = new Point(591, 0);
            layoutControlItem3.Name = UiStrings.hf();
            layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem3.Size = new Size(273, 44);
            layoutControlItem3.Text = UiStrings.UG();
            // 
            // layoutControlItem6
            // 
            layoutControlItem6.Control = BtnLoad;
            layoutControlItem6.Location = new Point(864, 44);
            layoutControlItem6.Name = UiStrings.hG();
            layoutControlItem6.Size = new Size(278, 36);
            layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            layoutControlItem8.Control = BtnPrint;
            layoutControlItem8.Location = new Point(591, 44);
            layoutControlItem8.Name = UiStrings.hH();
            layoutControlItem8.Size = new Size(273, 36);
            layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = BtnExport;
            layoutControlItem5.Location = new Point(322, 44);
            layoutControlItem5.Name = UiStrings.hc();
            layoutControlItem5.Size = new Size(269, 36);
            layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            layoutControlItem11.Control = BtnExportPdf;
            layoutControlItem11.Location = new Point(0, 44);
            layoutControlItem11.Name = UiStrings.hF();
            layoutControlItem11.Size = new Size(322, 36);
            layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem1.Control = TxtDateFrom;
            layoutControlItem1.Location = new Point(1003, 0);
            layoutControlItem1.Name = UiStrings.hC();
            layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem1.Size = new Size(139, 44);
            layoutControlItem1.Text = UiStrings.cUF();
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem2.Control = TxtDateTo;
            layoutControlItem2.Location = new Point(864, 0);
            layoutControlItem2.Name = UiStrings.hE();
            layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            layoutControlItem2.Size = new Size(139, 44);
            layoutControlItem2.Text = UiStrings.cZJ();
            // 
            // layoutControlItem12
            // 
            layoutControlItem12.Control = LblReportInfo;
            layoutControlItem12.Location = new Point(0, 133);
            layoutControlItem12.MaxSize = new Size(0, 34);
            layoutControlItem12.MinSize = new Size(43, 34);
            layoutControlItem12.Name = UiStrings.Dbr();
            layoutControlItem12.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 0, 0);
            layoutControlItem12.Size = new Size(1174, 34);
            layoutControlItem12.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new Point(0, 167);
            layoutControlItem7.MinSize = new Size(130, 50);
            layoutControlItem7.Name = UiStrings.hg();
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new Size(1174, 607);
            layoutControlItem7.SizeConstraintsType = SizeConstraintsType.Custom;
            layoutControlItem7.TextVisible = false;
            // 
            // RptGeneralLedger
            // 
            AcceptButton = BtnLoad;
            AutoScaleDimensions = new SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1180, 780);
            Controls.Add(layoutControl1);
            FormBorderStyle = FormBorderStyle.None;
            Name = UiStrings.aHK();
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = UiStrings.DFo();
            Load += RptGeneralLedger_Load;
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)ChkHideZeroAccounts.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpAcc.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridLookUpEdit1View).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpAccountCat.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChkIncludeChildren.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem10).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem9).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem4).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem6).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem8).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem11).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Template choice used by the dialogs. None marks a cancelled choice, and the other values
        /// are cast to int for the print request.
        /// </summary>
        private enum ReportTemplate2
        {
            None = 0,
            Analytical = 1,
            Official = 2,
        }
    }
}
