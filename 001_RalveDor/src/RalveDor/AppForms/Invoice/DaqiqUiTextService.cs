namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Interface texts of the invoice screen by section. The text passed is the Arabic text the
    /// program shows; no translation table is part of the source, so each section returns it.
    /// </summary>
    internal static class DaqiqUiTextService
    {
        public static string Invoice(string text) => text;

        public static string Postings(string text) => text;

        public static string PurchasesOrder(string text) => text;

        public static string SalesOrders(string text) => text;

        public static string Shifts(string text) => text;
    }
}
