using System.Threading.Tasks;
using System.Windows.Controls;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        /// <summary>Adjusts the toolbar to the user's rights (FrmItemsWpfHost, before the first load).</summary>
        internal void ApplyVisibility() => UpdateButtonStates();

        /// <summary>Fills the filters and loads the catalog (FrmItemsWpfHost).</summary>
        internal void ReloadData() => RefreshFiltersAndCatalog();

        /// <summary>The reset button: filters filled again, catalog reloaded.</summary>
        private Task InitializeAsync()
        {
            PopulateFilters();
            return ReloadCatalogAsync();
        }
    }
}
