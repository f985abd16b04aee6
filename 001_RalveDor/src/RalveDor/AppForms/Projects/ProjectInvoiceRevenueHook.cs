using System;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Hook the invoice screen calls after a sale invoice is committed, so the project module can
    /// record the revenue. It stays null until the project module assigns it, like
    /// ProjectNavigationHooks.
    /// </summary>
    public static class ProjectInvoiceRevenueHook
    {
        public static Func<RalveDor.Invoice, int, string> SaleInvoiceCommitted;

        /// <summary>Returns the hook's error text, or null when nothing is wired or nothing failed.</summary>
        public static string AfterSaleInvoiceCommitted(RalveDor.Invoice invoice, int userId)
        {
            return SaleInvoiceCommitted?.Invoke(invoice, userId);
        }
    }
}
