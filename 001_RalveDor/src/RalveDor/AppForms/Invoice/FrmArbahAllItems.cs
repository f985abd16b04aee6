/*
 * Shows a read-only style grid report with three running totals beneath it. The constructor hides
 * the inherited toolbar and navigation buttons, resizes the panels and rebuilds the grid columns,
 * and the Load handler best-fits them. The Load handler then fills the three footer labels from
 * the rows the grid currently shows. UpdateSummary is the single place the labels are written, and
 * it is rerun on every filter change or cell edit so the labels follow what is visible.
 */
using RalveDor.Classes;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors.Repository;
using Localization2;
using Messages;
using System;
using System.Data;
using System.Drawing;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmArbahAllItems : FrmTmp
    {
        public FrmArbahAllItems()
        {
            InitializeComponent();
            // Stops here in the designer so the inherited bar items and sizing below are only
            // touched at run time, after InitializeComponent has created the controls.
            if (IsInDesignModeSafe()) return;

            BtnDelete.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnSave.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnNew.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnUpdate.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnShowArbahItems.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnFirst.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnLast.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnNext.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnPrev.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;

            StatusStripBar.Visible = false;
            // These sizes replace the ones set in InitializeComponent, so layout changes belong
            // here rather than in the designer file.
            Size = new Size(1250, 650);
            ClientSize = new Size(1250, 650);
            PnlMain.Size = new Size(1250, 611);
            Gc.Size = new Size(1250, 561);
            ConfigureGridView();
        }
        private void ConfigureGridView()
        {
            // The cast yields null if the main view is not a GridView, in which case the grid
            // keeps whatever columns it had.
            var view = Gc.MainView as GridView;
            if (view == null) return;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.OptionsView.ShowAutoFilterRow = true;
            // Clearing first means the column set is built entirely here; a data source bound
            // later only fills these field names.
            view.Columns.Clear();

            // The first column is added but hidden, so its value stays in the row without being
            // shown.
            view.Columns.AddVisible(UiStrings.hW()).Visible = false;

            var colType = view.Columns.AddVisible(UiStrings.UnitIdField(), UiStrings.lYU()); colType.Width = 80; colType.OptionsColumn.AllowEdit = false;
            var colDate = view.Columns.AddVisible(UiStrings.ItemCodeField(), UiStrings.abW()); colDate.Width = 150; colDate.OptionsColumn.AllowEdit = false;
            // Unlike most of its neighbours this column does not turn off AllowEdit, so it can be
            // edited and an edit reruns UpdateSummary through CellValueChanged.
            var colType2 = view.Columns.AddVisible(UiStrings.MZ(), UiStrings.XI()); colType2.Width = 100; colType2.MinWidth = 100; colType2.OptionsColumn.FixedWidth = true;
            var colNum = view.Columns.AddVisible(UiStrings.ItemNameField(), UiStrings.XJ()); colNum.Width = 80; colNum.OptionsColumn.AllowEdit = false;
            var colSearchName = view.Columns.AddVisible(UiStrings.IF(), UiStrings.iTV()); colSearchName.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colSearchName.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat; colSearchName.Width = 90; colSearchName.OptionsColumn.AllowEdit = false;
            var colName = view.Columns.AddVisible(UiStrings.PriceField(), UiStrings.bwG()); colName.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colName.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat; colName.Width = 90;
            // This quantity column takes its format string from UiStrings rather than from the
            // money format used by the price and total columns.
            var colCost = view.Columns.AddVisible(UiStrings.QuantityField(), UiStrings.Xj()); colCost.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colCost.DisplayFormat.FormatString = UiStrings.clw(); colCost.Width = 80;
            var colHasB = view.Columns.AddVisible(UiStrings.ly(), UiStrings.iTv()); colHasB.Width = 60; colHasB.ColumnEdit = new RepositoryItemCheckEdit(); colHasB.OptionsColumn.AllowEdit = false; colHasB.AppearanceCell.Options.UseTextOptions = true; colHasB.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            var colSaleP2 = view.Columns.AddVisible(UiStrings.TotalField(), UiStrings.ItemCodeHeader()); colSaleP2.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colSaleP2.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat; colSaleP2.Width = 100; colSaleP2.OptionsColumn.AllowEdit = false;
            var colSellPriceB = view.Columns.AddVisible(UiStrings.DiscountField(), UiStrings.ItemNameHeader()); colSellPriceB.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colSellPriceB.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat; colSellPriceB.Width = 80;
            var colArbah = view.Columns.AddVisible(UiStrings.ma(), UiStrings.fWk()); colArbah.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colArbah.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat; colArbah.Width = 100; colArbah.OptionsColumn.AllowEdit = false;
            var colDifPrice = view.Columns.AddVisible(UiStrings.mB(), UiStrings.bSp()); colDifPrice.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colDifPrice.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat; colDifPrice.Width = 100; colDifPrice.OptionsColumn.AllowEdit = false;

            view.Appearance.FooterPanel.BackColor = System.Drawing.Color.LightSteelBlue;
            view.Appearance.FooterPanel.Font = new System.Drawing.Font(view.Appearance.FooterPanel.Font, System.Drawing.FontStyle.Bold);
            view.Appearance.FooterPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
        }
        private void UpdateSummary()
        {
            var view = Gc.MainView as GridView;
            if (view == null) return;

            // The three field names read below are the same ones given to the last, total and
            // next-to-last grid columns, so renaming a column in ConfigureGridView also changes
            // what these totals add up.
            decimal totalArbah = 0m;
            decimal totalReqForBuy = 0m;
            decimal totalReq = 0m;

            // RowCount covers only the rows the view currently shows, so an auto-filter narrows
            // the totals; for example two visible rows whose mB() values are 10 and 5.5 give a
            // totalArbah of 15.5.
            for (int i = 0; i < view.RowCount; i++)
            {
                var row = view.GetDataRow(i);
                // GetDataRow can return null for a handle without a data row, and such rows are
                // skipped instead of counted.
                if (row != null)
                {
                    totalReqForBuy += GetDecimalColumnValue(row, UiStrings.ma());
                    totalReq += GetDecimalColumnValue(row, UiStrings.TotalField());
                    totalArbah += GetDecimalColumnValue(row, UiStrings.mB());
                }
            }

            // تحديث القيم في عناصر التصميم
            TxtTotalCost.Text = MessageTexts.WA() + MelroliaMoneyPrint.FormatBase(totalReqForBuy);
            // The label called TxtTotalArbah is filled from the mB() column sum, while
            // TxtTotalCost above gets the ma() column sum.
            TxtTotalArbah.Text = MessageTexts.Wa() + MelroliaMoneyPrint.FormatBase(totalArbah);
            TxtTotal.Text = MessageTexts.WB() + MelroliaMoneyPrint.FormatBase(totalReq);
        }

        /// <summary>
        /// دالة مساعدة لقراءة قيمة عمود رقمي من صف البيانات بشكل آمن
        /// </summary>
        private static decimal GetDecimalColumnValue(DataRow row, string columnName)
        {
            // A null row, a table without that column, or a DBNull cell each counts as zero, so a
            // missing field leaves a total at 0 instead of throwing.
            if (row == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return 0m;
            return MelroliaDecimalPrecision.ToDecimalOrZero(row[columnName]);
        }

        private void FrmArbahAllItems_Load(object sender, EventArgs e)
        {
            // Columns are best-fitted against the loaded data before the first totals are
            // computed.
            MelroliaUiPerformanceHelper.SafeBestFitColumns(Gc.MainView as GridView, MessageTexts.Wb(), 100);
            // Totals are computed here, after the columns are best-fitted, and again whenever
            // filtering or a cell edit changes the rows.
            UpdateSummary();
            var gridView = Gc.MainView as GridView;
            if (gridView != null)
            {
                // Both handlers are lambdas added in Load, so the totals only start tracking
                // filters and edits once the form has loaded.
                gridView.ColumnFilterChanged += (s, a) => UpdateSummary();
                gridView.CellValueChanged += (s, a) => UpdateSummary();
            }
        }
       
    }
}
