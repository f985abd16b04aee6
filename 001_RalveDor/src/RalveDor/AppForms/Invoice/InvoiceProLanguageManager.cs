namespace RalveDor.AppForms.Invoice
{
    /// <summary>Texts of the invoice screen by key: nothing is decoded, a key returns itself.</summary>
    public static class InvoiceProLanguageManager
    {
        public static string T(string key) => key;
    }
}
