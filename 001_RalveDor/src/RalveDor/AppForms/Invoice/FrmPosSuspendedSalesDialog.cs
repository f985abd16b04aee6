/*
 * Shows a modal list of suspended point-of-sale sales and lets the user resume one or delete one.
 * The constructor builds the grid and buttons, then calls LoadSuspendedSales. That method fetches
 * the sales from PosSuspendedSalesService, keeps them in _salesList and binds flat
 * SuspendedSaleRow copies to the grid. Resuming, by button or double-click, maps the focused row
 * back to its stored sale by Id, exposes it as SelectedSale and closes with OK. Deleting asks for
 * confirmation, calls the service and reloads, so the grid and _salesList stay in step.
 */
#nullable disable


using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppClasses.Master_Static;

namespace RalveDor.AppForms.Invoice
{
    public class FrmPosSuspendedSalesDialog : Form
    {
        /// <summary>
        /// Stays null unless a resume found a matching sale, so callers should read it only after
        /// the dialog returns OK.
        /// </summary>
        public PosSuspendedSale SelectedSale { get; private set; }
        private readonly DevExpress.XtraGrid.GridControl _grid;
        private readonly GridView _view;
        private readonly SimpleButton _btnResume;
        private readonly SimpleButton _btnDelete;
        private readonly SimpleButton _btnClose;
        /// <summary>
        /// These four filter values are passed unchanged to the service on every load and reload.
        /// </summary>
        private readonly string _scopeKey;
        private readonly int _userId;
        private readonly string _terminalName;
        private readonly bool _isSupervisor;
        
        /// <summary>
        /// Holds the full sale objects behind the grid; each grid row carries only the Id used to
        /// find its sale here. It is replaced on each reload.
        /// </summary>
        private List<PosSuspendedSale> _salesList;

        public FrmPosSuspendedSalesDialog(string scopeKey, int userId, string terminalName, bool isSupervisor, bool isDarkMode = true)
        {
            _scopeKey = scopeKey;
            _userId = userId;
            _terminalName = terminalName;
            _isSupervisor = isSupervisor;

            Text = "الفواتير المعلقة | Suspended Sales";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 460);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            Color bg = isDarkMode ? Color.FromArgb(28, 33, 40) : Color.FromArgb(245, 247, 250);
            BackColor = bg;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(12)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The button strip gets a fixed 56 pixels and the grid takes the rest of the height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));

            _grid = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            // Cells cannot be edited; the grid is used only to pick a row.
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsSelection.EnableAppearanceFocusedCell = false;
            _view.RowHeight = 36;

            _view.Appearance.HeaderPanel.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
            _view.Appearance.Row.Font = new System.Drawing.Font("Segoe UI", 9.5f);

            // تصميم أزرار التحكم
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 6, 0, 0)
            };

            _btnResume = new SimpleButton { Text = "📦 استرجاع الفاتورة", Width = 140, Height = 44 };
            _btnResume.Appearance.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _btnResume.Appearance.BackColor = Color.FromArgb(34, 139, 34);
            _btnResume.Appearance.ForeColor = Color.White;
            _btnResume.Click += BtnResume_Click;

            _btnDelete = new SimpleButton { Text = "🗑 حذف", Width = 120, Height = 44 };
            _btnDelete.Appearance.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _btnDelete.Appearance.BackColor = Color.FromArgb(178, 34, 34);
            _btnDelete.Appearance.ForeColor = Color.White;
            _btnDelete.Click += BtnDelete_Click;

            // Because DialogResult is set, clicking this button closes the form with Cancel
            // without a click handler.
            _btnClose = new SimpleButton { Text = "✖ إغلاق", Width = 100, Height = 44, DialogResult = DialogResult.Cancel };
            _btnClose.Appearance.Font = new Font("Segoe UI", 10f);

            buttonsPanel.Controls.Add(_btnResume);
            buttonsPanel.Controls.Add(_btnDelete);
            buttonsPanel.Controls.Add(_btnClose);

            layout.Controls.Add(_grid, 0, 0);
            layout.Controls.Add(buttonsPanel, 0, 1);
            Controls.Add(layout);

            // Double-click runs the same resume logic, which acts on the focused row.
            _view.DoubleClick += (s, e) => BtnResume_Click(s, e);

            // Loading happens in the constructor, so the service is queried when the dialog is
            // created, before it is shown.
            LoadSuspendedSales();
        }

        private void LoadSuspendedSales()
        {
            _salesList = PosSuspendedSalesService.ListSuspendedSales(_scopeKey, _userId, _terminalName, _isSupervisor);

            // Detaches the previous list before the newly built one is bound.
            _grid.DataSource = null;
            var rows = new List<SuspendedSaleRow>();

            // Index is the 1-based display position. For example, the third sale gets 3, and a
            // deletion renumbers the remaining rows.
            for (int i = 0; i < _salesList.Count; i++)
            {
                var sale = _salesList[i];
                // A blank customer name is shown with the cash-customer text, null Lines counts as
                // 0 items, and null Notes becomes empty.
                rows.Add(new SuspendedSaleRow
                {
                    Index = i + 1,
                    Id = sale.Id,
                    TimeString = sale.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    CustomerName = string.IsNullOrWhiteSpace(sale.CustomerName) ? "زبون نقدي" : sale.CustomerName,
                    ItemsCount = sale.Lines != null ? sale.Lines.Count : 0,
                    CartTotal = sale.CartTotal,
                    Notes = sale.Notes ?? string.Empty
                });
            }

            _grid.DataSource = rows;
            // Builds the columns from the bound row type now, so the captions and widths below can
            // be set immediately.
            _grid.ForceInitialize();

            // Columns are keyed by SuspendedSaleRow property names. If a property is renamed, the
            // null checks make its setup silently skip.
            if (_view.Columns.Count > 0)
            {
                // Id stays in the data but is hidden, because the resume and delete handlers need
                // it to find the sale.
                if (_view.Columns["Id"] != null) _view.Columns["Id"].Visible = false;
                if (_view.Columns["Index"] != null)
                {
                    _view.Columns["Index"].Caption = "رقم";
                    _view.Columns["Index"].Width = 45;
                }
                if (_view.Columns["TimeString"] != null)
                {
                    _view.Columns["TimeString"].Caption = "وقت التعليق";
                    _view.Columns["TimeString"].Width = 145;
                }
                if (_view.Columns["CustomerName"] != null)
                {
                    _view.Columns["CustomerName"].Caption = "اسم الزبون";
                    _view.Columns["CustomerName"].Width = 170;
                }
                if (_view.Columns["ItemsCount"] != null)
                {
                    _view.Columns["ItemsCount"].Caption = "عدد الأصناف";
                    _view.Columns["ItemsCount"].Width = 90;
                }
                if (_view.Columns["CartTotal"] != null)
                {
                    _view.Columns["CartTotal"].Caption = "الإجمالي";
                    _view.Columns["CartTotal"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    // N2 shows the total with two decimals and group separators, for example
                    // 1234.5 as 1,234.50.
                    _view.Columns["CartTotal"].DisplayFormat.FormatString = "N2";
                    _view.Columns["CartTotal"].Width = 110;
                }
                if (_view.Columns["Notes"] != null)
                {
                    _view.Columns["Notes"].Caption = "ملاحظات إضافية";
                    _view.Columns["Notes"].Width = 160;
                }
            }
        }

        private void BtnResume_Click(object sender, EventArgs e)
        {
            var focused = _view.FocusedRowHandle;
            // A negative handle means no data row is focused, for example when the list is empty,
            // so nothing happens.
            if (focused < 0) return;

            var row = _view.GetRow(focused) as SuspendedSaleRow;
            if (row == null) return;

            // If no sale has this Id, the dialog stays open with SelectedSale null. If several
            // sales share the Id, Find returns the first.
            SelectedSale = _salesList.Find(x => x.Id == row.Id);
            if (SelectedSale != null)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            var focused = _view.FocusedRowHandle;
            if (focused < 0) return;

            var row = _view.GetRow(focused) as SuspendedSaleRow;
            if (row == null) return;

            // The prompt uses the raw decimal CartTotal, not the N2 format used in the grid.
            var result = MessageBox.Show(this, 
                $"هل أنت متأكد من حذف الفاتورة المعلقة رقم {row.Index} للزبون '{row.CustomerName}' بإجمالي {row.CartTotal}؟",
                "تأكيد الحذف النهائي",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // Deletion is by Id. The reload then queries the service again, so the deleted
                // sale disappears and the row numbers are reassigned.
                PosSuspendedSalesService.DeleteSuspendedSale(row.Id);
                LoadSuspendedSales(); // إعادة تحميل الشبكة بعد الحذف
            }
        }

        /// <summary>
        /// Flat grid-binding type. Its property names are also the column keys used in
        /// LoadSuspendedSales.
        /// </summary>
        private class SuspendedSaleRow
        {
            public int Index { get; set; }
            public string Id { get; set; }
            public string TimeString { get; set; }
            public string CustomerName { get; set; }
            public int ItemsCount { get; set; }
            public decimal CartTotal { get; set; }
            public string Notes { get; set; }
        }
    }
}
