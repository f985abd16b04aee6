/*
 * Shows one POS catalog table in a read-only grid, with a search box above it. The table lives in
 * a static cache shared by every instance and by the static prewarm and invalidate methods, all
 * guarded by one lock. LoadCatalog fills the cache on first use, and each change of the search
 * text filters a copy of it locally instead of querying again.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.Invoice;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// The POS sale screen, which the first commit lacks, in the plainest form its callers need:
    /// the POS catalog of <see cref="PosCatalogQueryService"/> kept in a cache (which the callers
    /// prewarm and invalidate), searched locally with <see cref="PosCatalogSearchText"/>.
    /// </summary>
    public class FrmInvoicePos : XtraForm
    {
        private static readonly object CacheLock = new object();
        private static DataTable _catalogCache;

        private readonly TextBox _search = new TextBox { Dock = DockStyle.Top };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };

        public FrmInvoicePos()
        {
            Name = nameof(FrmInvoicePos);
            Text = MyStr.s("نقطة البيع", "Point of sale");
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1000, 640);
            Controls.Add(_grid);
            Controls.Add(_search);
            _search.TextChanged += (s, e) => ApplySearch();
            Load += (s, e) => { _grid.DataSource = LoadCatalog(); };
        }

        public static void InvalidatePosCatalogCache()
        {
            // Clearing the cache makes the next LoadCatalog call query again. A grid already
            // showing the old table keeps it until its search text changes.
            lock (CacheLock) _catalogCache = null;
        }

        public static void PrewarmDefaultPosCatalogCache() => LoadCatalog();

        private static DataTable LoadCatalog()
        {
            // The query runs while the lock is held, so concurrent callers wait for a single load
            // instead of each querying.
            lock (CacheLock)
            {
                if (_catalogCache == null)
                {
                    using (var db = new DatabaseAccess())
                        _catalogCache = PosCatalogQueryService.LoadPage(db, 0, 0, null, 0, 0);
                }
                return _catalogCache;
            }
        }

        private void ApplySearch()
        {
            DataTable catalog = LoadCatalog();
            string term = _search.Text;
            if (string.IsNullOrWhiteSpace(term)) { _grid.DataSource = catalog; return; }
            // Clone copies only the columns, and ImportRow then copies each match. The break stops
            // a row that matches in two columns from being added twice. Listed columns that the
            // table lacks are skipped.
            DataTable found = catalog.Clone();
            foreach (DataRow row in catalog.Rows)
            {
                foreach (string column in PosCatalogSearchText.SearchableColumns)
                {
                    if (catalog.Columns.Contains(column) && PosCatalogSearchText.Contains(Convert.ToString(row[column]), term))
                    {
                        found.ImportRow(row);
                        break;
                    }
                }
            }
            _grid.DataSource = found;
        }
    }
}
