/*
 * Clears cached results and the dirty-filter flag, then awaits RefreshAsync(true), resuming on the
 * calling context.
 */
using System.Threading.Tasks;

namespace RalveDor.AppForms.DashBorad
{
    public partial class FrmDashboardPlus : DevExpress.XtraEditors.XtraForm
    {
        private async Task InitializeAsync()
        {
            ClearCachedResults();
            _filterDirty = false;
            await RefreshAsync(true).ConfigureAwait(true);
        }
    }
}
