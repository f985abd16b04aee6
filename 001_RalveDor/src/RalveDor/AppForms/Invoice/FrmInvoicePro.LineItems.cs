using System.Data;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// Item lookups of the line grid (items, units, batches, barcodes), read in the background.
        /// The query names are catalog names whose text is not in the source: each is its own name.
        /// </summary>
        private static class LineItems
        {
            internal sealed class Lookups { public DataTable Items, Units, Batches, Barcodes; }

            internal static System.Threading.Tasks.Task<Lookups> LoadLookupsAsync()
            {
                return System.Threading.Tasks.Task.Run(() => new Lookups
                {
                    Items = Load(nameof(Lookups.Items)),
                    Units = Load(nameof(Lookups.Units)),
                    Batches = Load(nameof(Lookups.Batches)),
                    Barcodes = Load(nameof(Lookups.Barcodes))
                });
            }

            private static DataTable Load(string queryName)
            {
                return new DatabaseAccess().GetData(queryName);
            }
        }

        /// <summary>The line grid re-reads its rows once the item lookups were replaced.</summary>
        private void RefreshGridData() => gridView?.RefreshData();
    }
}
