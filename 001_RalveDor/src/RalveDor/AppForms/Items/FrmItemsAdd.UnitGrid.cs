/*
 * Builds and drives the unit grid of the item form: it lays out the GcUnit columns and editors,
 * attaches GvUnit and GvStore event handlers, fills sale prices from each row's buy price, adds
 * unit names typed into the unit lookup, and opens the barcodes dialog for a saved unit row. Unit
 * rows live in xItem.Dt_Units. The lookup lists rows from xUnits.Dt_Get_Lkp. ConfigureUnitGrid
 * creates _repUnitLookup, and ReloadUnitLookup skips its rebinding while that field is still null.
 * HandleNewUnitValue shares the _unitQuickAddBusy flag with its deferred insert, and
 * ApplyPercentToRow reads the _percentSale1 to _percentSale4 fields.
 */
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Layout;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Items;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>Interprets a stored flag value (numbers, booleans and yes/no texts) as true or false.</summary>
        private bool IsTruthy(object value)
        {
            // Both null and DBNull count as false, so a missing database value never reads as set.
            if (value == null || value == DBNull.Value)
                return false;
            if (value is bool)
                return (bool)value;
            if (value is byte)
                return (byte)value != 0;
            if (value is sbyte)
                return (sbyte)value != 0;
            if (value is short)
                return (short)value != 0;
            if (value is ushort)
                return (ushort)value != 0;
            if (value is int)
                return (int)value != 0;
            if (value is uint)
                return (uint)value != 0;
            if (value is long)
                return (long)value != 0;
            if (value is ulong)
                return (ulong)value != 0;
            // A float counts as true only when its size exceeds float.Epsilon; values of types not
            // listed here fall through to the text checks below.
            if (value is float)
                return Math.Abs((float)value) > float.Epsilon;
            if (value is decimal)
                return (decimal)value != 0;
            // The text checks run in a fixed order: exact true/false symbols (case-sensitive),
            // then the short, full and local yes/no words (ignoring case), then bool.TryParse, and
            // finally a numeric parse. Text that matches none of them is false.
            string str = Convert.ToString(value)?.Trim();
            if (string.IsNullOrWhiteSpace(str))
                return false;
            if (str == UiStrings.TrueSymbol())
                return true;
            if (str == UiStrings.FalseSymbol())
                return false;
            if (string.Equals(str, UiStrings.YesShort(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(str, UiStrings.NoShort(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(str, UiStrings.YesWord(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(str, UiStrings.NoWord(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(str, UiStrings.YesWordLocal(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(str, UiStrings.NoWordLocal(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (bool.TryParse(str, out bool parsed))
                return parsed;
            // A numeric parse is the last resort: "2" gives true, while "0" and "abc" give false.
            return decimal.TryParse(str, out decimal n) && n != 0;
        }

        /// <summary>
        /// Modern layout: toggles the unit panel; otherwise opens the barcodes of the focused saved unit row.
        /// </summary>
        private void OpenBarcodeEditor(object sender, EventArgs e)
        {
            // When the modern layout is ready, this handler only toggles the unit panel and never
            // opens the dialog.
            if (_modernUiReady)
            {
                ToggleUnitPanel();
                return;
            }

            DataRow rowv = GvUnit.GetFocusedDataRow();
            if (rowv == null)
            {
                xClsMain.ShowValidationAlert(UiStrings.SelectUnitRowMessage());
                return;
            }

            // A row whose unit id is DBNull or not positive is refused, because the barcodes
            // dialog is keyed by ItemUnitID.
            int uid = rowv[UiStrings.UnitIdField()] == DBNull.Value ? 0 : Convert.ToInt32(rowv[UiStrings.UnitIdField()]);
            if (uid <= 0)
            {
                xClsMain.ShowValidationAlert(UiStrings.SaveUnitFirstMessage());
                return;
            }

            // The using block disposes the modal dialog once ShowDialog returns.
            using (FrmItemUnitBarcodes barcodesForm = new FrmItemUnitBarcodes())
            {
                barcodesForm.ItemUnitID = uid;
                barcodesForm.ItemID = xItem.ItemID;
                barcodesForm.ItemName = TxtItemName.Text;
                barcodesForm.UnitName = rowv[UiStrings.ItemNameField()]?.ToString() ?? UiStrings.EmptyValueText();
                barcodesForm.MainBarcode = rowv[UiStrings.MainBarcodeField()]?.ToString() ?? UiStrings.EmptyValueText();
                barcodesForm.ShowDialog(this);
            }

            // Runs after the dialog closes, whether or not barcodes were changed in it.
            RefreshUnitLookUp();
        }

        /// <summary>
        /// Refreshes all four sale columns from each row's Buy Price using the given percentages.
        /// </summary>
        private void ApplySalePercents(decimal pPercent1, decimal pPercent2, decimal pPercent3, decimal pPercent4)
        {
            DevExpress.XtraGrid.Views.Grid.GridView gv = GcUnit.MainView as DevExpress.XtraGrid.Views.Grid.GridView;
            if (gv == null || xItem.Dt_Units == null)
                return;

            // Committing the open editor and the current row first makes a buy price still being
            // typed count in the loop below.
            gv.CloseEditor();
            gv.UpdateCurrentRow();

            foreach (DataRow dr1 in xItem.Dt_Units.Rows)
            {
                // Deleted rows are skipped, because reading a field of a deleted DataRow throws.
                if (dr1.RowState == DataRowState.Deleted)
                    continue;

                decimal buyPrice = 0;
                if (dr1[UiStrings.BuyPriceField()] != DBNull.Value)
                    buyPrice = Convert.ToDecimal(dr1[UiStrings.BuyPriceField()]);

                // A row with no buy price, or one of zero or less, keeps its sale prices
                // unchanged.
                if (buyPrice <= 0)
                    continue;

                decimal calc;
                // Each percentage is applied on its own. When TryComputeSale returns false, that
                // sale column keeps its previous value. Unlike ApplyPercentToRow, this method does
                // not check HasPercentPricing.
                if (DaqiqPricingService.TryComputeSale(buyPrice, pPercent1, out calc))
                    dr1[UiStrings.SalePrice1Field()] = calc;
                if (DaqiqPricingService.TryComputeSale(buyPrice, pPercent2, out calc))
                    dr1[UiStrings.SalePrice2Field()] = calc;
                if (DaqiqPricingService.TryComputeSale(buyPrice, pPercent3, out calc))
                    dr1[UiStrings.SalePrice3Field()] = calc;
                if (DaqiqPricingService.TryComputeSale(buyPrice, pPercent4, out calc))
                    dr1[UiStrings.SalePrice4Field()] = calc;
            }

            // The values were written straight into the DataRows, so the grid is refreshed before
            // the column widths are fitted again.
            GcUnit.RefreshDataSource();

            DaqiqUiPerformanceHelper.SafeBestFitColumns(gv, UiStrings.UnitGridLayoutName(), 100);
        }

        /// <summary>
        /// Recomputes one row's sale prices from its buy price and the form's stored percentages.
        /// Each price is rounded to a whole number.
        /// </summary>
        private void ApplyPercentToRow(DataRow row)
        {
            if (row == null)
                return;

            // عند التعطيل نهائياً لا تُحسب الأسعار من النسب
            if (!HasPercentPricing)
                return;

            // The base price is the row's buy price, and a DBNull buy price is treated as 0, which
            // stops the method at the next check.
            decimal basePrice = 0;
            if (row[UiStrings.BuyPriceField()] != DBNull.Value)
                basePrice = Convert.ToDecimal(row[UiStrings.BuyPriceField()]);

            if (basePrice <= 0)
                return;

            // A zero percentage leaves that sale column untouched, so a price typed by hand
            // survives. A negative percentage still applies and lowers the price.
            if (_percentSale1 != 0)
            {
                decimal calc1 = basePrice * (1 + (_percentSale1 / 100));
                // For example, a buy price of 1000 at 25% gives 1000 * 1.25 = 1250. Math.Round
                // rounds halves to even, so 250 at 25% gives 312.5 and is stored as 312.
                row[UiStrings.SalePrice1Field()] = Math.Round(calc1, 0);
            }

            if (_percentSale2 != 0)
            {
                decimal calc2 = basePrice * (1 + (_percentSale2 / 100));
                row[UiStrings.SalePrice2Field()] = Math.Round(calc2, 0);
            }

            if (_percentSale3 != 0)
            {
                decimal calc3 = basePrice * (1 + (_percentSale3 / 100));
                row[UiStrings.SalePrice3Field()] = Math.Round(calc3, 0);
            }

            if (_percentSale4 != 0)
            {
                decimal calc4 = basePrice * (1 + (_percentSale4 / 100));
                row[UiStrings.SalePrice4Field()] = Math.Round(calc4, 0);
            }
        }

        /// <summary>
        /// Every handler is removed before it is added, so calling this method again does not
        /// attach a handler twice. Removing a handler that was never attached has no effect.
        /// </summary>
        private void SetUpUnitAndStoreGrids()
        {
            ConfigureUnitGrid();
            ConfigureItemsGrid();

            GvUnit.InitNewRow -= OnInitNewRow;
            GvUnit.InitNewRow += OnInitNewRow;

            GvUnit.ValidatingEditor -= GvUnit_ValidatingEditor;
            GvUnit.ValidatingEditor += GvUnit_ValidatingEditor;

            GvUnit.InvalidRowException -= Unit_InvalidRowException;
            GvUnit.InvalidRowException += Unit_InvalidRowException;

            GvUnit.CellValueChanged -= GvUnit_CellValueChanged;
            GvUnit.CellValueChanged += GvUnit_CellValueChanged;

            GvUnit.ShowingEditor -= Grid_ShowingEditor;
            GvUnit.ShowingEditor += Grid_ShowingEditor;

            GvStore.ValidatingEditor -= ValidateGridCell;
            GvStore.ValidatingEditor += ValidateGridCell;

            // The store grid shares the invalid-row and showing-editor handlers with the unit
            // grid.
            GvStore.InvalidRowException -= Unit_InvalidRowException;
            GvStore.InvalidRowException += Unit_InvalidRowException;

            GvStore.ShowingEditor -= Grid_ShowingEditor;
            GvStore.ShowingEditor += Grid_ShowingEditor;

            GvStore.CellValueChanged -= GvStore_CellValueChanged;
            GvStore.CellValueChanged += GvStore_CellValueChanged;
        }

        private void ConfigureUnitGrid()
        {
            DevExpress.XtraGrid.Views.Grid.GridView mainView = GcUnit.MainView as DevExpress.XtraGrid.Views.Grid.GridView;
            if (mainView == null)
                return;

            mainView.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            mainView.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            mainView.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Top;
            GvUnit.NewItemRowText = UiStrings.NewUnitRowText();
            mainView.OptionsView.ShowGroupPanel = false;

            // Clearing the columns rebuilds the grid from scratch, so only the columns added below
            // exist afterwards.
            mainView.Columns.Clear();

            // The id columns are added and then hidden, so the fields stay bound to the grid
            // without being shown.
            mainView.Columns.AddVisible(UiStrings.ItemIdField()).Visible = false;
            mainView.Columns.AddVisible(UiStrings.UnitIdField()).Visible = false;

            mainView.Columns.AddVisible(UiStrings.MainBarcodeField(), UiStrings.MainBarcodeCaption());

            // The unit column is kept in a variable so that the lookup editor built further down
            // can be attached to it.
            DevExpress.XtraGrid.Columns.GridColumn colCConv = mainView.Columns.AddVisible(UiStrings.UnitLookupField(), UiStrings.UnitCaption());

            mainView.Columns.AddVisible(UiStrings.ItemNameField(), UiStrings.UnitNameCaption()).Visible = false;

            mainView.Columns.AddVisible(UiStrings.BarcodeQtyField(), UiStrings.BarcodeQtyCaption());
            mainView.Columns[UiStrings.BarcodeQtyField()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            mainView.Columns[UiStrings.BarcodeQtyField()].DisplayFormat.FormatString = UiStrings.QuantityFormat();

            mainView.Columns.AddVisible(UiStrings.BuyPriceField(), UiStrings.BuyPriceCaption());
            mainView.Columns[UiStrings.BuyPriceField()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            mainView.Columns[UiStrings.BuyPriceField()].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;

            mainView.Columns.AddVisible(UiStrings.SalePrice1Field(), UiStrings.SalePrice1Caption());
            mainView.Columns[UiStrings.SalePrice1Field()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            mainView.Columns[UiStrings.SalePrice1Field()].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;

            mainView.Columns.AddVisible(UiStrings.SalePrice2Field(), UiStrings.SalePrice2Caption());
            mainView.Columns[UiStrings.SalePrice2Field()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            mainView.Columns[UiStrings.SalePrice2Field()].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;

            mainView.Columns.AddVisible(UiStrings.SalePrice3Field(), UiStrings.SalePrice3Caption());
            mainView.Columns[UiStrings.SalePrice3Field()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            mainView.Columns[UiStrings.SalePrice3Field()].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;

            mainView.Columns.AddVisible(UiStrings.SalePrice4Field(), UiStrings.SalePrice4Caption());
            mainView.Columns[UiStrings.SalePrice4Field()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            mainView.Columns[UiStrings.SalePrice4Field()].DisplayFormat.FormatString = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;

            mainView.Columns.AddVisible(UiStrings.StockLimitField(), UiStrings.StockLimitCaption());
            mainView.Columns.AddVisible(UiStrings.OpenBalanceField(), UiStrings.OpenBalanceCaption());
            mainView.Columns.AddVisible(UiStrings.BarcodeNoteField(), UiStrings.BarcodeNoteCaption()).Visible = false;
            mainView.Columns.AddVisible(UiStrings.TaxAppliesField(), UiStrings.TaxAppliesCaption()).Visible = false;

            RepositoryItemCheckEdit repTaxC = new RepositoryItemCheckEdit();
            GcUnit.RepositoryItems.Add(repTaxC);
            mainView.Columns[UiStrings.TaxAppliesField()].ColumnEdit = repTaxC;
            mainView.Columns[UiStrings.TaxAppliesField()].Width = 60;

            RepositoryItemButtonEdit repbarC = new RepositoryItemButtonEdit();
            // With the text editor disabled, the cell can only be used through its ellipsis
            // button, which raises OnUnitButtonPressed.
            repbarC.TextEditStyle = global::DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            repbarC.Buttons[0].Kind = global::DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis;
            repbarC.ButtonClick += OnUnitButtonPressed;
            GcUnit.RepositoryItems.Add(repbarC);

            DevExpress.XtraGrid.Columns.GridColumn xGcolBar = mainView.Columns.AddVisible(UiStrings.BarcodesField(), UiStrings.BarcodesCaption());
            xGcolBar.ColumnEdit = repbarC;
            xGcolBar.Width = 60;
            xGcolBar.MinWidth = 60;
            xGcolBar.OptionsColumn.FixedWidth = true;
            // ShowAlways draws the button in every row, not only in the focused cell.
            xGcolBar.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;

            // The lookup shows unit names but stores the unit lookup field's value. The Standard
            // edit style lets the user type free text, and text that matches no entry raises
            // ProcessNewValue.
            _repUnitLookup = new RepositoryItemLookUpEdit
            {
                DataSource = xUnits.Dt_Get_Lkp,
                DisplayMember = UiStrings.ItemNameField(),
                ValueMember = UiStrings.UnitLookupField(),
                NullText = UiStrings.EmptyValueText(),
                BestFitMode = global::DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup,
                PopupWidth = 300,
                TextEditStyle = global::DevExpress.XtraEditors.Controls.TextEditStyles.Standard
            };
            _repUnitLookup.ProcessNewValue -= HandleNewUnitValue;
            _repUnitLookup.ProcessNewValue += HandleNewUnitValue;

            // PopulateColumns makes one popup column per data field, and the loop hides every
            // column except the name.
            _repUnitLookup.PopulateColumns();
            foreach (DevExpress.XtraEditors.Controls.LookUpColumnInfo lci in _repUnitLookup.Columns)
            {
                if (lci.FieldName != UiStrings.ItemNameField())
                    lci.Visible = false;
            }

            // The caption is set only when the data has a name column, which avoids a null
            // reference.
            if (_repUnitLookup.Columns[UiStrings.ItemNameField()] != null)
                _repUnitLookup.Columns[UiStrings.ItemNameField()].Caption = UiStrings.UnitCaption();

            GcUnit.RepositoryItems.Add(_repUnitLookup);
            colCConv.ColumnEdit = _repUnitLookup;

            DaqiqUiPerformanceHelper.SafeBestFitColumns(mainView, UiStrings.UnitGridLayoutName(), 100);
        }

        private void HandleNewUnitValue(object sender, DevExpress.XtraEditors.Controls.ProcessNewValueEventArgs e)
        {
            // While a deferred insert is running, any further new-value event is swallowed, so a
            // second insert cannot start on top of it.
            if (_unitQuickAddBusy)
            {
                e.Handled = true;
                return;
            }
            string typed = (e.DisplayValue ?? UiStrings.EmptyValueText()).ToString().Trim();
            // Blank text returns with Handled left false, so the editor deals with it in its
            // normal way.
            if (string.IsNullOrWhiteSpace(typed))
                return;

            DataTable dtUnits = xUnits?.Dt_Get_Lkp;
            if (dtUnits == null)
                return;

            // An existing unit matches by trimmed name, ignoring case, among rows that are not
            // deleted. For example, typing "box" when "Box " is listed counts as existing, so no
            // insert is made.
            bool exists = dtUnits.AsEnumerable().Any(row =>
            {
                if (row.RowState == DataRowState.Deleted)
                    return false;
                string nm = row[UiStrings.ItemNameField()]?.ToString();
                return !string.IsNullOrWhiteSpace(nm) &&
                       string.Equals(nm.Trim(), typed, StringComparison.OrdinalIgnoreCase);
            });
            if (exists)
                return;

            // Setting Handled tells the editor the typed value is accepted. The focused row handle
            // is read now because focus can move before the deferred work runs.
            e.Handled = true;
            int rowHandle = GvUnit?.FocusedRowHandle ?? GridControl.InvalidRowHandle;

            // Defer: saving inside ProcessNewValue triggers inner CloseEditor/RefreshData and re-validation.
            BeginInvoke(new Action(() =>
            {
                // The flag is set inside try/finally, so it is cleared even if the insert or the
                // reload throws.
                _unitQuickAddBusy = true;
                try
                {
                    // InsertUnit returns 0 or -1 on failure. The lookup is reloaded in every case,
                    // but the grid is refreshed and refocused only when a positive id comes back.
                    int newId = InsertUnit(typed);
                    ReloadUnitLookup();
                    if (newId > 0 && GvUnit != null)
                    {
                        GvUnit.RefreshData();
                        // Negative handles, such as the new-item row, are not refocused. A handle
                        // past the end is clamped: handle 5 with 3 rows becomes 2.
                        if (rowHandle != GridControl.InvalidRowHandle && rowHandle >= 0 && GvUnit.RowCount > 0)
                        {
                            if (rowHandle >= GvUnit.RowCount)
                                rowHandle = GvUnit.RowCount - 1;
                            GvUnit.FocusedRowHandle = rowHandle;
                            int idx = GvUnit.GetDataSourceRowIndex(rowHandle);
                            // The view handle and the data-source index can differ when the grid
                            // is sorted or filtered, so both are passed.
                            xItem.UnitTable_Index(rowHandle, idx);
                        }
                    }
                }
                finally
                {
                    _unitQuickAddBusy = false;
                }
            }));
        }

        private void ReloadUnitLookup()
        {
            // The lookup table is reloaded from the database first, then the repository editor is
            // rebound to the new table object.
            xUnits.Data_Get_Lkp();
            if (_repUnitLookup == null)
                return;

            _repUnitLookup.DataSource = xUnits.Dt_Get_Lkp;
            _repUnitLookup.DisplayMember = UiStrings.ItemNameField();
            _repUnitLookup.ValueMember = UiStrings.UnitLookupField();
            _repUnitLookup.NullText = UiStrings.EmptyValueText();
            _repUnitLookup.PopulateColumns();

            foreach (DevExpress.XtraEditors.Controls.LookUpColumnInfo lci in _repUnitLookup.Columns)
            {
                // Each column's visibility is set both ways here, so the name column is shown even
                // if it was hidden before.
                lci.Visible = lci.FieldName == UiStrings.ItemNameField();
            }

            if (_repUnitLookup.Columns[UiStrings.ItemNameField()] != null)
                _repUnitLookup.Columns[UiStrings.ItemNameField()].Caption = UiStrings.UnitCaption();

            // Refreshing the grid makes the unit cells show their text from the reloaded lookup
            // rows.
            GvUnit?.RefreshData();
        }

        /// <summary>
        /// Returns 0 for a blank name or a failed connection check, -1 for a duplicate, and
        /// otherwise the id from the scalar query. That id is 0 when the query returns null or
        /// DBNull.
        /// </summary>
        private int InsertUnit(string unitName)
        {
            if (string.IsNullOrWhiteSpace(unitName))
                return 0;

            if (!xUnits.xClsDb.CheckConn())
                return 0;

            // UnitName is set, trimmed, before IsDuplicateForInsert and Insert are called on the
            // same xUnits object.
            xUnits.UnitName = unitName.Trim();
            if (xUnits.IsDuplicateForInsert())
                return -1;

            xUnits.Insert();
            // The id is read with a separate scalar query, which is bound to the same trimmed
            // name.
            object newVal = xUnits.xClsDb.ExecuteScalar(UiStrings.LastInsertIdSql(),
                new MySqlParameter(UiStrings.UnitNameParam(), unitName.Trim()));
            return newVal != null && newVal != DBNull.Value ? Convert.ToInt32(newVal) : 0;
        }

    }
}
