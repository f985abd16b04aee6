/*
 * Lets the user find one origin invoice by its code and mark how much of each of its lines comes
 * back. Pressing Enter in the code box runs LoadOrigin, which stores the matching header row in
 * _header and its detail lines in _lines, then binds those lines to the grid with an editable
 * ReturnQty column. Clicking OK runs BuildResult over the same two fields. It copies the header,
 * keeps only lines with a positive ReturnQty, and asks InvoiceReturnOriginService for the discount
 * and tax shares of the returned fractions. The dialog closes with OK only when BuildResult
 * returns a result, and that needs a loaded invoice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Picks the original invoice of a return (purchase return 2 -> purchase 0, sale return 3 ->
    /// sale 1) by its code, for the given party when one is set, and the quantities returned per
    /// origin line. OK fills Result; the header discount and tax shares are the ones
    /// InvoiceReturnOriginService derives for the returned fractions.
    /// </summary>
    public class ReturnOriginPickerDialog : Form
    {
        private readonly int _originType;
        private readonly int _accId;
        private readonly TextBox _txtCode = new TextBox { Dock = DockStyle.Top };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false };
        private readonly Button _btnOk = new Button { Text = nameof(DialogResult.OK), Dock = DockStyle.Bottom };
        private DataRow _header;
        private DataTable _lines;

        public ReturnOriginPickResult Result { get; private set; }

        public ReturnOriginPickerDialog(int returnInvoiceType, int accId)
        {
            _originType = returnInvoiceType - 2;
            // Zero or a negative id turns the party filter off, because the query's @acc <= 0 test
            // then passes for every invoice.
            _accId = accId;
            Text = nameof(ReturnOriginPickerDialog);
            StartPosition = FormStartPosition.CenterParent;
            Width = 720; Height = 460;
            // Each Enter replaces the loaded invoice, so return quantities typed for an earlier
            // code are lost.
            _txtCode.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) LoadOrigin(_txtCode.Text.Trim()); };
            // Result is assigned even when it is null. DialogResult, which closes the modal form,
            // is set only for a non-null result, so OK with nothing loaded leaves the dialog open.
            _btnOk.Click += (s, e) => { Result = BuildResult(); if (Result != null) DialogResult = DialogResult.OK; };
            // The Fill grid is added first because WinForms docks controls in reverse order of
            // addition. The top box and the bottom button therefore claim their edges before the
            // grid fills the rest.
            Controls.Add(_grid);
            Controls.Add(_txtCode);
            Controls.Add(_btnOk);
        }

        private void LoadOrigin(string code)
        {
            var db = new DatabaseAccess();
            // LIMIT 1 keeps a single row if several live invoices share the code. COALESCE counts
            // a null Deleted flag as not deleted. The LEFT JOIN keeps invoices whose account row
            // is missing, giving them a null AccName.
            DataTable head = db.GetData(
                @"SELECT i.InvoiceID, i.InvoiceCode, i.InvoiceDate, i.AccID, a.AccountName AS AccName, i.TotalDiscount, i.TaxAmount
                  FROM invoice i LEFT JOIN accounts a ON a.AccountID = i.AccID
                  WHERE i.InvoiceCode = @code AND i.InvoiceType = @type AND COALESCE(i.Deleted,0) = 0
                    AND (@acc <= 0 OR i.AccID = @acc) LIMIT 1;",
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code },
                new MySqlParameter("@type", MySqlDbType.Int32) { Value = _originType },
                new MySqlParameter("@acc", MySqlDbType.Int32) { Value = _accId });
            _header = head.Rows.Count > 0 ? head.Rows[0] : null;
            // A failed lookup clears both fields and the grid, so a later OK finds nothing and
            // returns null.
            if (_header == null) { _grid.DataSource = _lines = null; return; }
            _lines = db.GetData(
                @"SELECT d.IDetailID, d.ItemUnitID, d.StoreID, it.ItemName, d.Quantity, d.UnitPriceBC, d.BaseCost, d.TotalBC
                  FROM invdetail d LEFT JOIN items it ON it.ItemID = d.ItemID WHERE d.InvoiceID = @id;",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = Convert.ToInt32(_header["InvoiceID"]) });
            // The column is named after ReturnOriginPickedLine.ReturnQty so BuildResult reads back
            // the same column. Every row starts at 0, so untouched lines are skipped as not
            // returned.
            _lines.Columns.Add(nameof(ReturnOriginPickedLine.ReturnQty), typeof(decimal));
            foreach (DataRow r in _lines.Rows) r[nameof(ReturnOriginPickedLine.ReturnQty)] = 0m;
            _grid.DataSource = _lines;
        }

        private ReturnOriginPickResult BuildResult()
        {
            if (_header == null || _lines == null) return null;
            var rows = _lines.Rows.Cast<DataRow>().ToList();
            DateTime? originDate = _header["InvoiceDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(_header["InvoiceDate"]);
            // Shares are built from every origin line, returned or not, so the service sees the
            // whole invoice's line values against its header discount and tax.
            var shares = InvoiceReturnOriginService.BuildOriginLineShares(
                rows.Select(r => new InvoiceReturnOriginService.OriginLineInput
                {
                    OriginDetailID = SafeConvert.ToInt(r["IDetailID"]),
                    ItemUnitID = SafeConvert.ToInt(r["ItemUnitID"]),
                    Quantity = SafeConvert.ToDecimal(r["Quantity"]),
                    ValueBC = SafeConvert.ToDecimal(r["TotalBC"])
                }).ToList(),
                _originType,
                SafeConvert.ToDecimal(_header["TotalDiscount"]),
                SafeConvert.ToDecimal(_header["TaxAmount"]),
                originDate);
            var result = new ReturnOriginPickResult
            {
                OriginInvoiceID = SafeConvert.ToInt(_header["InvoiceID"]),
                OriginInvoiceCode = Convert.ToString(_header["InvoiceCode"]),
                OriginInvoiceDate = originDate,
                OriginAccID = SafeConvert.ToInt(_header["AccID"]),
                OriginAccName = Convert.ToString(_header["AccName"]),
                OriginHeaderDiscountBC = SafeConvert.ToDecimal(_header["TotalDiscount"]),
                OriginTaxAmountBC = SafeConvert.ToDecimal(_header["TaxAmount"])
            };
            var fractions = new Dictionary<int, decimal>();
            foreach (DataRow r in rows)
            {
                decimal qty = SafeConvert.ToDecimal(r[nameof(ReturnOriginPickedLine.ReturnQty)]);
                decimal originQty = SafeConvert.ToDecimal(r["Quantity"]);
                // Zero or negative quantities are skipped, so those lines get neither a fraction
                // nor a picked line.
                if (qty <= 0m) continue;
                int detailId = SafeConvert.ToInt(r["IDetailID"]);
                // The fraction is the returned part of the origin line: returning 2 of 8 gives
                // 0.25. An origin quantity of zero gives 0 instead of dividing by zero.
                fractions[detailId] = originQty > 0m ? qty / originQty : 0m;
                result.Lines.Add(new ReturnOriginPickedLine
                {
                    OriginDetailID = detailId,
                    ItemUnitID = SafeConvert.ToInt(r["ItemUnitID"]),
                    ItemName = Convert.ToString(r["ItemName"]),
                    StoreID = SafeConvert.ToInt(r["StoreID"]),
                    ReturnQty = qty,
                    UnitPriceBC = SafeConvert.ToDecimal(r["UnitPriceBC"]),
                    CostBC = SafeConvert.ToDecimal(r["BaseCost"])
                });
            }
            // The header shares come from the per-line shares of the whole invoice, weighted only
            // by the fractions of the lines being returned.
            var derived = InvoiceReturnOriginService.DeriveReturnHeaderShares(shares, fractions);
            result.HeaderDiscountShareBC = derived.HeaderDiscountBC;
            result.TaxShareBC = derived.TaxAmountBC;
            return result;
        }
    }
}
