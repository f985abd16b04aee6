/*
 * Pairs an expiry batch page with a batch filter, kept as two public fields.
 */
namespace App
{
    internal sealed class ExpiryReportState
    {
        public RalveDor.AppReports.Inventory.ItemExpiryBatchPage Page;
        public RalveDor.AppReports.Inventory.ItemExpiryBatchFilter Filter;
    }
}
