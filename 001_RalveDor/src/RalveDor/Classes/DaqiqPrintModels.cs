/*
 * Print settings: invoice print language, paper choices, print scope, and voucher paper size and
 * template. Project-wide Melrolia aliases cover two of them.
 */
global using MelroliaPaperChoices = RalveDor.Classes.DaqiqPaperChoices;
global using MelroliaPrintScope = RalveDor.Classes.DaqiqPrintScope;
using System;

namespace RalveDor.Classes
{
    public enum DaqiqInvoicePrintLanguage
    {
        Arabic = 0,
        English = 1,
        Turkish = 2,
    }

    /// <summary>
    /// Flags, so several papers can be offered together, e.g. A5 | A4 = 3; Roll80 is 4.
    /// </summary>
    [Flags]
    public enum DaqiqPaperChoices
    {
        None = 0,
        A5 = 1,
        A4 = 2,
        Roll80 = 4,
    }

    public enum DaqiqPrintScope
    {
        Regs = 0,
        Sanad = 1,
        MultiVoucher = 2,
        InvoiceSale = 3,
        InvoicePurchase = 4,
        InvoiceOther = 5,
        PosReceipt = 6,
        PosShift = 7,
        StoreDocument = 8,
        Restaurant = 9,
    }

    public enum SanadPaperSize
    {
        A5 = 1,
        A4 = 2,
    }

    public enum SanadPrintTemplate
    {
        Analytical = 1,
        Official = 2,
    }
}
