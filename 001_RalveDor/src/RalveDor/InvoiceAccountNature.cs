namespace RalveDor
{
    /// <summary>Kind of party account an invoice type expects (InvoiceAccountNaturePolicy).</summary>
    public enum InvoiceAccountNature
    {
        Unknown,
        Customer,
        Supplier,
        EmployeeAdvance
    }
}
