/*
 * Holds one ledger line that is a candidate for an asset acquisition: its register head, account,
 * amount, counter account (flagged when that account is a supplier) and optional cost center.
 * Display flattens these into one pipe-separated line for listing.
 */
using System;
using System.Globalization;

namespace RalveDor.Classes
{
    public sealed class AssetAcquisitionCandidate
    {
        public int RegHeadID { get; set; }
        public string RegHeadCode { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public int AccountID { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Description { get; set; } = string.Empty;
        public int CounterAccountID { get; set; }
        public string CounterAccountCode { get; set; } = string.Empty;
        public string CounterAccountName { get; set; } = string.Empty;
        public bool CounterIsSupplier { get; set; }
        public int? CostCenterID { get; set; }
        public string CostCenterName { get; set; } = string.Empty;

        public string Display
        {
            get
            {
                // Date and amount use the invariant culture, so output does not vary by locale; N0
                // rounds to whole units with separators, e.g. 1234567.8 shows as 1,234,568. The
                // counter-account and description parts are added only when non-empty, and the
                // description goes through FixedAssetService.TrimToLength with a limit of 60.
                return EntryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + " | " + RegHeadCode
                    + " | " + AccountCode + " - " + AccountName
                    + " | " + Amount.ToString("N0", CultureInfo.InvariantCulture)
                    + (CounterAccountCode.Length > 0 ? " | " + CounterAccountCode + " - " + CounterAccountName : string.Empty)
                    + (Description.Length > 0 ? " | " + FixedAssetService.TrimToLength(Description, 60) : string.Empty);
            }
        }
    }
}
