/*
 * Scale label settings: how the scale is reached, which price a label uses, what value it encodes
 * and what a sync run does.
 */
namespace RalveDor.AppForms.Invoice
{
    public enum ScaleConnectionKind
    {
        Preview = 0,
        FileExport = 1,
        NetworkTcp = 2
    }

    /// <summary>
    /// Plain int constants, not an enum: 0 follows the invoice's current tier, and 1 to 4 force
    /// that sale price number.
    /// </summary>
    public static class ScaleLabelPriceSource
    {
        public const int CurrentInvoiceTier = 0;
        public const int ForceSalePrice1 = 1;
        public const int ForceSalePrice2 = 2;
        public const int ForceSalePrice3 = 3;
        public const int ForceSalePrice4 = 4;
    }

    public enum ScaleLabelValueKind
    {
        None = 0,
        Weight = 1,
        Total = 2,
        UnitPrice = 3
    }

    public enum ScaleSyncMode
    {
        Preview = 0,
        SyncAll = 1,
        SyncSelected = 2,
        RetryFailed = 3,
        ClearAll = 4
    }
}
