/*
 * Filter settings for a register run, whose period defaults to 1 January of the current year
 * through today.
 */
using System;

namespace RalveDor.AppReports.Assets
{
    public sealed class AssetRegisterQuery
    {
        public DateTime AsOfDate { get; set; } = DateTime.Today;
        public DateTime FromDate { get; set; } = new DateTime(DateTime.Today.Year, 1, 1);
        public int CostCenterID { get; set; }
        public int AssetClassID { get; set; }
        public int AssetAccountID { get; set; }
        public bool IncludeDisposed { get; set; } = true;
    }
}
