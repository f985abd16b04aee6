namespace RalveDor.AppForms.Invoice
{
    /// <summary>Invoice table column names named by FrmInvoicePro.Installments.cs and RpInvoice80mmEn.cs; each is the column's own name.</summary>
    internal static class InvoiceColumns
    {
        internal const string AvgPrice = nameof(AvgPrice);
        internal const string DailyOrderNo = nameof(DailyOrderNo);
        internal const string InstallmentInterestBC = nameof(InstallmentInterestBC);
        internal const string Name = nameof(Name);
        internal const string Price = nameof(Price);
        internal const string QtySale = nameof(QtySale);
        internal const string TableNo = nameof(TableNo);
        internal const string Total = nameof(Total);
    }
}
