/*
 * Carries a picked account's details as plain settable properties with no checks, so any of them
 * may stay null or zero.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>The account chosen in FrmInvoiceAccountPickerPopup.</summary>
    public sealed class InvoiceAccountPickerResult
    {
        public int AccountID { get; set; }
        public string AccountName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public int DefaultPriceTier { get; set; }
    }
}
