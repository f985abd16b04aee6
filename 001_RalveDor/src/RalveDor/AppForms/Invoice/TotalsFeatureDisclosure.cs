/*
 * Invoice totals enums: what a payment action does and how much totals detail is shown, each with
 * a project-wide Melrolia alias. Totals levels start at 1, so 0 names no level.
 */
global using MelroliaInvoicePaymentAction = RalveDor.AppForms.Invoice.DaqiqInvoicePaymentAction;
global using MelroliaInvoiceTotalsLevel = RalveDor.AppForms.Invoice.DaqiqInvoiceTotalsLevel;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.AppClasses;

namespace RalveDor.AppForms.Invoice
{
    public enum DaqiqInvoicePaymentAction
    {
        SaveOnly = 0,
        SaveAndPrint = 1
    }

    public enum DaqiqInvoiceTotalsLevel
    {
        SimpleLockedCashBox = 1,
        CurrentTotalsPopup = 2,
        AdvancedPaymentDetails = 3
    }
}
