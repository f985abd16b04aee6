/*
 * Holds the print profile keys as constants. Each value comes from nameof, so renaming a member
 * also changes the string it stores.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class PrintProfileCatalog
    {
        /// <summary>
        /// InvoiceSale and its Device and Dimen variants are three separate keys, since each value
        /// is its own identifier.
        /// </summary>
        public const string InvoiceSale = nameof(InvoiceSale);
        public const string InvoiceSaleDevice = nameof(InvoiceSaleDevice);
        public const string InvoiceSaleDimen = nameof(InvoiceSaleDimen);
        /// <summary>
        /// The Pos80 keys are distinct strings, so each profile can be looked up on its own.
        /// </summary>
        public const string Pos80DeviceReceipt = nameof(Pos80DeviceReceipt);
        public const string Pos80DeviceReprint = nameof(Pos80DeviceReprint);
        public const string Pos80DimenLegacy = nameof(Pos80DimenLegacy);
        public const string Pos80ImageReceipt = nameof(Pos80ImageReceipt);
        public const string PosRegistersShiftDimen = nameof(PosRegistersShiftDimen);
        public const string PosShiftDimen = nameof(PosShiftDimen);
        /// <summary>
        /// PrintingDotNet, SharePrintFormat and the two Vouchers keys follow the same rule: each
        /// value equals its name.
        /// </summary>
        public const string PrintingDotNet = nameof(PrintingDotNet);
        public const string ReceiptPosReprintImage = nameof(ReceiptPosReprintImage);
        public const string SharePrintFormat = nameof(SharePrintFormat);
        public const string Vouchers = nameof(Vouchers);
        public const string VouchersDimen = nameof(VouchersDimen);
    }
}
