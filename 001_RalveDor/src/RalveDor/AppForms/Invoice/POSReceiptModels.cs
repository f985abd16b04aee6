/*
 * POS and restaurant invoice choices: the sale mode, what the keypad edits, and what approval
 * does.
 */
using RalveDor.AppClasses;
using System.Windows.Forms;
using RalveDor.AppReborts.Foater;
using RalveDor.AppReborts.Foater.Models;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Implicit numbering from Normal 0 to PurchaseOrder 5, so reordering members changes stored
    /// values.
    /// </summary>
    public enum InvoiceSaleMode
    {
        Normal,     // بيع
        Hall,       // على الطاولة
        TakeAway,   // تيك أواي
        Delivery,    // توصيل
        Quotation,  // عرض سعر
        PurchaseOrder // طلبية شراء
    }

    public enum PosKeypadPurpose
    {
        Quantity = 0,
        UnitPrice = 1,
        Discount = 2,
        PaidAmount = 3
    }

    public enum RestInvoiceApprovalAction
    {
        SaveOnly = 0,
        SaveAndPrintArabic = 1,
        SaveAndPrintTurkish = 2,
        SaveAndPrintProfessional = 3
    }
}
