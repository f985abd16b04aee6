using System.Data;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        /// <summary>The balance-sheet template table the dashboard reads its extended totals from.</summary>
        private struct BalanceSheetHolder
        {
            public DataTable Table;
        }
    }
}
