/*
 * Defines the data exchanged with an invoice payment dialog, plus a currency helper. The context
 * class carries what a caller hands in: totals, initial discount, expense, tax, withholding and
 * paid values, permission flags, cash boxes and a currency context. The result class carries the
 * user's choices and the payment splits back out. The two global aliases let any file in the
 * project refer to the context and result classes under the Daqiq names without a using directive.
 */
global using DaqiqInvoicePaymentDialogContext = RalveDor.AppForms.Invoice.MelroliaInvoicePaymentDialogContext;
global using DaqiqInvoicePaymentDialogResult = RalveDor.AppForms.Invoice.MelroliaInvoicePaymentDialogResult;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppClasses;
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Links the invoice's document currency to the base currency. Ids default to 1 and the rate to
    /// 1m, so a new instance counts as base currency and converts one to one.
    /// </summary>
    public sealed class MelroliaInvoicePaymentCurrencyContext
    {
        public int DocumentCurrencyId { get; set; } = 1;
        public int BaseCurrencyId { get; set; } = 1;
        public decimal ExchangeRate { get; set; } = 1m;
        public string DocumentCurrencyCode { get; set; } = string.Empty;
        public string BaseCurrencyCode { get; set; } = string.Empty;
        public string DocumentCurrencyName { get; set; } = string.Empty;
        public string BaseCurrencyName { get; set; } = string.Empty;

        /// <summary>
        /// Compares only the ids. Codes, names and the rate play no part.
        /// </summary>
        public bool IsBaseCurrency
        {
            get { return DocumentCurrencyId == BaseCurrencyId; }
        }

        /// <summary>
        /// Shows the code when it has text and falls back to the name otherwise. If both are empty
        /// the caption is empty.
        /// </summary>
        public string DocumentCaption
        {
            get { return string.IsNullOrWhiteSpace(DocumentCurrencyCode) ? DocumentCurrencyName : DocumentCurrencyCode; }
        }

        public string BaseCaption
        {
            get { return string.IsNullOrWhiteSpace(BaseCurrencyCode) ? BaseCurrencyName : BaseCurrencyCode; }
        }

        /// <summary>
        /// A rate of zero or below is treated as 1. In base currency the amount is returned
        /// untouched; otherwise it is multiplied and rounded to six places away from zero. For
        /// example, 1.0000003 at rate 2.5 gives 2.50000075, which becomes 2.500001.
        /// </summary>
        public decimal ToBase(decimal documentAmount)
        {
            decimal rate = ExchangeRate <= 0m ? 1m : ExchangeRate;
            return IsBaseCurrency ? documentAmount : Math.Round(documentAmount * rate, 6, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// The Can* flags default to true, so each field stays editable unless the caller turns it off.
    /// Currency starts as a base-currency instance rather than null.
    /// </summary>
    public sealed class MelroliaInvoicePaymentDialogContext
    {
        public IWin32Window Owner { set; get; }
        public bool IsDarkMode { set; get; }
        public bool IsSaveAndPrintRequest { set; get; }
        public decimal TotalAmount { set; get; }
        public bool IsSaleInvoice { set; get; }
        public int InvoiceType { set; get; } = 1;
        public string SourceForm { set; get; } = string.Empty;
        public string CustomerName { set; get; } = string.Empty;
        public string InvoiceCode { set; get; } = string.Empty;
        public bool IsCashParty { set; get; }
        public bool IsEditMode { set; get; }
        public int CurrentInvoiceId { set; get; }
        public int? InitialPayTypeId { set; get; }
        public string InitialPayTypeText { set; get; } = string.Empty;
        public DataTable CashBoxesSource { set; get; }
        public int? InitialCashBoxId { set; get; }
        public decimal InitialDiscount { set; get; }
        public decimal? InitialDiscountPercent { set; get; }
        public decimal InitialExpenses { set; get; }
        public int InitialExpensesBearerId { set; get; }
        public decimal InitialAdditions { set; get; }
        public decimal InitialTaxAmount { set; get; }
        public decimal InitialWithholdingAmount { set; get; }
        public decimal? InitialWithholdingPercent { set; get; }
        public decimal InitialPaid { set; get; }
        public bool AllowPaidWithCredit { set; get; } = true;
        public bool IncludeExpensesInNetAlways { set; get; }
        public bool CanChangeCashBox { set; get; } = true;
        public bool CanEditDiscount { set; get; } = true;
        public bool CanEditExpenses { set; get; } = true;
        public bool CanEditTax { set; get; } = true;
        public bool CanEditWithholding { set; get; } = true;
        public bool CanEditAdditions { set; get; } = true;
        public bool CanEditPaid { set; get; } = true;
        public PermissionRecord Permission { set; get; }
        public MelroliaInvoicePaymentCurrencyContext Currency { set; get; } = new MelroliaInvoicePaymentCurrencyContext();
        public Func<InvoiceTotalsApprovalContext, bool> ApprovalInterceptor { set; get; }
    }

    /// <summary>
    /// PaymentSplits starts as an empty list, so readers can enumerate it without a null check.
    /// LevelUsed defaults to CurrentTotalsPopup.
    /// </summary>
    public sealed class MelroliaInvoicePaymentDialogResult
    {
        public bool Accepted { set; get; }
        public MelroliaInvoicePaymentAction Action { set; get; }
        public string RequestedPrintTemplateCode { set; get; } = string.Empty;
        public int? SelectedPayTypeId { set; get; }
        public int SelectedCashBoxId { set; get; }
        public decimal Discount { set; get; }
        public decimal? DiscountPercent { set; get; }
        public decimal Expenses { set; get; }
        public int ExpensesBearerId { set; get; }
        public decimal Additions { set; get; }
        public decimal TaxAmount { set; get; }
        public decimal WithholdingAmount { set; get; }
        public decimal? WithholdingPercent { set; get; }
        public bool WithholdingFromDialog { set; get; }
        public decimal Paid { set; get; }
        public decimal Net { set; get; }
        public decimal Remaining { set; get; }
        public MelroliaInvoiceTotalsLevel LevelUsed { set; get; } = MelroliaInvoiceTotalsLevel.CurrentTotalsPopup;
        public List<InvoicePaymentSplit> PaymentSplits { set; get; } = new List<InvoicePaymentSplit>();
    }

}
