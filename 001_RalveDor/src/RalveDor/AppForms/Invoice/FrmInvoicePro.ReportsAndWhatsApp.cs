/*
 * Builds printable reports for this invoice form and shares the current invoice as a document.
 * BuildInvoiceReport and BuildRestaurantReport follow the same path. Each turns the items table
 * into a report table and attaches totals and balance values as ExtendedProperties. Each then
 * normalizes the rows and fills a print context from InvoiceTotals2, form controls, settings and
 * _orderContext before handing both to a template service or a restaurant report class.
 * ShareCurrentInvoiceWhatsApp resolves print settings and a template code, then derives the names,
 * date, totals and file name for the share request. It passes a PrintTemplateApplier's PDF export
 * as the callback and consumes the one-shot _printForceAsk flag on every call.
 */
using RalveDor.AppClasses;
using RalveDor.AppReborts.Foater;
using RalveDor.AppReports.Report;
using RalveDor.AppClasses.Sharing;
using RalveDor.Classes;
using RalveDor.Models;
using App;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        #region add report data row
        
        /// <summary>
        /// Builds a general invoice report from the caller's totals and texts; printCount defaults
        /// to 1, and the finished report comes from
        /// MelroliaInvoicePrintTemplateService.CreateReport using templateQuery as the template
        /// selector.
        /// </summary>
        private XtraReport BuildInvoiceReport(string templateQuery, DataTable itemsTable, InvoiceTotals2 invoiceCalc,
            DateTime invoiceDate, string invoiceNo, string receiptNo, string customerName, string customerPhone, string customerAddress,
            string invoiceNote, string payTypeName, string invoiceTypeName, decimal totalQuantity,
            string amountInWordsArabic, int printCount = 1)
        {
            // The second argument is true only when the invoice is not in the base currency, so a
            // foreign-currency invoice builds its table differently from a base-currency one.
            DataTable reportTable = ReportHelpers.BuildReportTable(itemsTable, !invoiceCalc.IsBaseCurrency, false);
            // Values stored in ExtendedProperties travel with reportTable to whatever reads it
            // later; each key comes from a Localization2.UiStrings call, so changing one of those
            // calls changes where the value is stored.
            reportTable.ExtendedProperties[Localization2.UiStrings.ZR()] = invoiceCalc.ExpensesOnCustomerDocument;
            reportTable.ExtendedProperties[Localization2.UiStrings.adh()] = invoiceCalc.ExpensesBase;
            reportTable.ExtendedProperties[Localization2.UiStrings.nk()] = invoiceCalc.ExpensesBearerId;
            reportTable.ExtendedProperties[Localization2.UiStrings.dxm()] = fhprevbalance;
            // Stores a boolean rather than the id: an account id of 5 stores true, while 0 or any
            // negative id stores false.
            reportTable.ExtendedProperties[Localization2.UiStrings.dxN()] = _currentAccountId > 0;
            // Any return value is ignored, so whatever this step does must act through reportTable
            // itself; it runs after the properties are attached and before the table reaches
            // CreateReport.
            InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(reportTable);
            // A null xInvoice passes a null user id; the current user's full name is passed as the
            // second argument, and the single result fills both CashierName and UserName below.
            string creatorName = MelroliaInvoicePrintTemplateService.ResolveInvoiceCreatorName(xInvoice?.UserID, AppSettings2.Default?.CurrUserFullName);
            // Null strings become empty. An unset date (DateTime.MinValue) prints as DateTime.Now.
            // InvoiceReference is the invariant text of InvoiceRef, so a missing invoice gives
            // "0". PayTypeName is blanked whenever IsCardOrTransfer returns true, and GrandTotal
            // repeats NetAmount.
            var reportContext = new InvoicePrintContext
            {
                InvoiceID = xInvoice?.InvoiceID ?? 0,
                InvoiceCode = invoiceNo ?? string.Empty,
                InvoiceReference = (xInvoice?.InvoiceRef ?? 0).ToString(CultureInfo.InvariantCulture),
                ReceiptNo = receiptNo ?? string.Empty,
                InvoiceDate = invoiceDate == DateTime.MinValue ? DateTime.Now : invoiceDate,
                CustomerName = customerName ?? string.Empty,
                CustomerPhone = customerPhone ?? string.Empty,
                CustomerAddress = customerAddress ?? string.Empty,
                CashierName = creatorName,
                UserName = creatorName,
                CompanyName = AppSettings2.Default?.ComName ?? string.Empty,
                CompanyActivity = AppSettings2.Default?.ComActivity ?? string.Empty,
                CompanyAddress = AppSettings2.Default?.ComAddress ?? string.Empty,
                CompanyPhone = AppSettings2.Default?.ComPhone ?? string.Empty,
                CostCenterID = SafeConvert.ToInt(LkpCostCenter?.EditValue),
                CostCenterName = GetCostCenterName(),
                PayTypeName = ReportHelpers.IsCardOrTransfer(invoiceTypeName, payTypeName) ? string.Empty : (payTypeName ?? string.Empty),
                CurrencyName = invoiceCalc.DocumentCurrencyName ?? string.Empty,
                CurrencySymbol = invoiceCalc.DocumentCurrencySymbol ?? string.Empty,
                TotalBeforeDiscount = invoiceCalc.TotalDocument,
                InvoiceDiscount = invoiceCalc.DiscountDocument,
                TaxAmount = invoiceCalc.TaxDocument,
                WithholdingAmount = invoiceCalc.WithholdingDocument,
                WithholdingPercent = invoiceCalc.WithholdingPercent,
                ExpensesAmount = invoiceCalc.ExpensesOnCustomerDocument,
                ExtraAmount = invoiceCalc.AdditionsDocument,
                NetAmount = invoiceCalc.NetDocument,
                PaidAmount = invoiceCalc.PaidDocument,
                RemainingAmount = invoiceCalc.RemainingDocument,
                GrandTotal = invoiceCalc.NetDocument,
                AmountInWordsArabic = amountInWordsArabic ?? string.Empty,
                AmountInWordsEnglish = amountInWordsArabic ?? string.Empty,
                BarcodeValue = invoiceNo ?? string.Empty,
                ReportTemplateName = templateQuery ?? string.Empty,
                InvoiceNote = TrimText(invoiceNote),
                InvoiceTypeName = invoiceTypeName ?? string.Empty,
                PrintCount = printCount,
                InvoiceType = GetCurrentTypeId()
                ,PayTypeId = _payTypeId
                , AppearanceOptions = MelroliaInvoicePrintAppearanceStore.Load()
            };
            // Runs after the initializer, so any field it assigns overrides the value set above.
            FillPrintContext(reportContext, invoiceTypeName, invoiceNote);
            // A table number is added only for Hall sales with non-blank display text; in other
            // cases TableNo keeps whatever the initializer and FillPrintContext left.
            if (_orderContext != null && _orderContext.SaleMode == InvoiceSaleMode.Hall && !string.IsNullOrWhiteSpace(_orderContext.TableDisplay))
            {
                reportContext.TableNo = _orderContext.TableDisplay;
            }

            return MelroliaInvoicePrintTemplateService.CreateReport(reportTable, reportContext, templateQuery);
        }
        #endregion
        /// <summary>
        /// Builds an 80mm restaurant receipt; internalSlip forces the smart layout in slip mode
        /// whatever templateQuery says.
        /// </summary>
        private XtraReport BuildRestaurantReport(
            string templateQuery,
            DataTable itemsTable,
            InvoiceTotals2 invoiceCalc,
            string invoiceNo,
            string customerName,
            string accountName,
            string accountPhone,
            string accountAddress,
            string notes,
            bool internalSlip = false)
        {
            // A null totals object is replaced by a fresh InvoiceTotals2, so the property reads
            // below cannot throw on null.
            if (invoiceCalc == null)
            {
                invoiceCalc = new InvoiceTotals2();
            }

            DataTable reportTable = ReportHelpers.BuildReportTable(itemsTable, !invoiceCalc.IsBaseCurrency, false);
            // Unlike BuildInvoiceReport, this also stores the tax and additions amounts on the
            // table.
            reportTable.ExtendedProperties[Localization2.UiStrings.EbC()] = invoiceCalc.TaxDocument;
            reportTable.ExtendedProperties[Localization2.UiStrings.ZR()] = invoiceCalc.ExpensesOnCustomerDocument;
            reportTable.ExtendedProperties[Localization2.UiStrings.EbF()] = invoiceCalc.AdditionsDocument;
            reportTable.ExtendedProperties[Localization2.UiStrings.adh()] = invoiceCalc.ExpensesBase;
            reportTable.ExtendedProperties[Localization2.UiStrings.nk()] = invoiceCalc.ExpensesBearerId;
            reportTable.ExtendedProperties[Localization2.UiStrings.dxm()] = fhprevbalance;
            reportTable.ExtendedProperties[Localization2.UiStrings.dxN()] = _currentAccountId > 0;
            InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(reportTable);
            // A missing order context is replaced by a default instance, so SaleMode,
            // CustomerName, TableDisplay and the other fields can be read without null checks.
            var orderContext = _orderContext ?? new InvoiceOrderContextData();
            var saleMode = orderContext.SaleMode;
            // The resolved values feed the Customer* fields and the export name, while the raw
            // account arguments are kept separately in the Account* fields.
            string resolvedCustomerName = ResolveCustomerName(accountName);
            string resolvedCustomerPhone = ResolveCustomerPhone(accountPhone);
            string resolvedCustomerAddress = ResolveCustomerAddress(accountAddress);
            // The date comes from the deDate control rather than from a parameter; MinValue
            // becomes DateTime.Now in the context but null in the export name.
            DateTime invoiceDate = SafeConvert.ToDateTime(deDate.EditValue);
            // TableNo takes TableDisplay for Hall sales when that text is non-blank. Otherwise a
            // Hall sale with a positive TableNo gives its invariant text, so table 12 gives "12".
            // Any other case gives empty. DailyOrderNo is null unless NeedsDailyOrderNo is set,
            // and PaymentSplits is never null.
            var reportContext = new RestInvoicePrintContext
            {
                InvoiceID = xInvoice?.InvoiceID ?? 0,
                InvoiceRef = Convert.ToInt64(xInvoice?.InvoiceRef ?? 0),
                InvoiceCode = invoiceNo ?? string.Empty,
                InvoiceDate = invoiceDate == DateTime.MinValue ? DateTime.Now : invoiceDate,
                BarcodeValue = invoiceNo ?? string.Empty,
                PreviousBalance = fhprevbalance,
                HasPreviousBalance = _currentAccountId > 0,
                IsRestaurantInternalSlip = internalSlip,
                CashierName = MelroliaInvoicePrintTemplateService.ResolveInvoiceCreatorName(xInvoice?.UserID, AppSettings2.Default?.CurrUserFullName),
                CompanyName = AppSettings2.Default?.ComName ?? string.Empty,
                CompanyAddress = AppSettings2.Default?.ComAddress ?? string.Empty,
                CompanyPhone = AppSettings2.Default?.ComPhone ?? string.Empty,
                CustomerName = resolvedCustomerName,
                CustomerPhone = resolvedCustomerPhone,
                CustomerAddress = resolvedCustomerAddress,
                AccountName = accountName ?? string.Empty,
                AccountPhone = accountPhone ?? string.Empty,
                AccountAddress = accountAddress ?? string.Empty,
                OrderCustomerName = orderContext.CustomerName ?? string.Empty,
                OrderCustomerPhone = orderContext.Phone ?? string.Empty,
                OrderCustomerAddress = orderContext.Address ?? string.Empty,
                InvoiceCurrencyName = invoiceCalc.DocumentCurrencyName ?? string.Empty,
                InvoiceCurrencySymbol = invoiceCalc.DocumentCurrencySymbol ?? string.Empty,
                SaleMode = saleMode,
                OrderTypeNameAr = RestInvoiceSaleModeHelper.ToArabic(saleMode),
                OrderTypeNameTr = RestInvoiceSaleModeHelper.ToTurkish(saleMode),
                OrderTypeNameEn = RestInvoiceSaleModeHelper.ToEnglish(saleMode),
                DailyOrderNo = orderContext.NeedsDailyOrderNo ? orderContext.DailyOrderNo : (int?)null,
                TableNo = saleMode == InvoiceSaleMode.Hall && !string.IsNullOrWhiteSpace(orderContext.TableDisplay)
                    ? orderContext.TableDisplay
                    : saleMode == InvoiceSaleMode.Hall && orderContext.TableNo > 0
                        ? orderContext.TableNo.ToString(CultureInfo.InvariantCulture)
                        : string.Empty,
                Notes = TrimText(notes),
                Total = invoiceCalc.TotalDocument,
                Discount = invoiceCalc.DiscountDocument,
                TaxDocument = invoiceCalc.TaxDocument,
                ExpensesDocument = invoiceCalc.ExpensesOnCustomerDocument,
                AdditionsDocument = invoiceCalc.AdditionsDocument,
                Paid = invoiceCalc.PaidDocument,
                Remaining = invoiceCalc.RemainingDocument,
                Net = invoiceCalc.NetDocument,
                PaymentSplits = _currentPaymentSplits ?? new List<InvoicePaymentSplit>()
            };

            // The code is normalized with BkU as the second argument, and that same BkU code
            // selects the smart layout below.
            string normalizedTemplateQuery = MelroliaPrintCenterService.NormalizeRestaurantTemplateCode(templateQuery, Localization2.UiStrings.BkU());
            XtraReport report;
            // internalSlip is tested first, so an internal slip uses the smart layout even when
            // the code matches Bkw or BkW; all code comparisons ignore case.
            if (internalSlip || string.Equals(normalizedTemplateQuery, Localization2.UiStrings.BkU(), StringComparison.OrdinalIgnoreCase))
            {
                var smartReport = new RptRestaurantSmart80mm(internalSlip);
                smartReport.BindData(reportTable, reportContext);
                report = smartReport;
            }
            else if (string.Equals(normalizedTemplateQuery, Localization2.UiStrings.Bkw(), StringComparison.OrdinalIgnoreCase))
            {
                var professionalTurkish = new RptRestaurantInvoice80mmProfessionalTurkish();
                professionalTurkish.BindData(reportTable, reportContext);
                report = professionalTurkish;
            }
            else if (string.Equals(normalizedTemplateQuery, Localization2.UiStrings.BkW(), StringComparison.OrdinalIgnoreCase))
            {
                var professionalEnglish = new RptRestaurantInvoice80mmProfessionalEnglish();
                professionalEnglish.BindData(reportTable, reportContext);
                report = professionalEnglish;
            }
            else
            {
                // Any code that matches none of the three above, including an unrecognized one,
                // falls back to the standard professional layout.
                var professional = new RptRestaurantInvoice80mmProfessional();
                professional.BindData(reportTable, reportContext);
                report = professional;
            }

            // The type and pay-type labels are formatted the same way ShareCurrentInvoiceWhatsApp
            // formats them, for use in the report's export display name.
            string invoicePrintTypeName = ReportHelpers.FormatInvoiceTypeName(LkpType.EditValue, LkpType.Text);
            string invoicePrintPayTypeName = ReportHelpers.FormatPayTypeName(_payTypeId, GetPayTypeLabel());
            return MelroliaInvoicePrintTemplateService.ApplyExportDisplayName(report, invoicePrintTypeName, invoicePrintPayTypeName, invoiceNo, resolvedCustomerName, invoiceDate == DateTime.MinValue ? (DateTime?)null : invoiceDate);
        }
        #region WhatssApp send message
        /// <summary>
        /// يُطبع حسب الإعداد ثم يفتح واتساب برسالة جاهزة.
        /// </summary>
        public void ShareCurrentInvoiceWhatsApp()
        {
            // owner is set before the try so the export callback handed to the share request can
            // reach this form.
            var templateApplier = new PrintTemplateApplier();
            templateApplier.owner = this;
            try
            {
                // forceAsk needs the pending flag and a permission record that allows printing.
                // The flag is cleared at once, so it applies to one attempt only, even if a later
                // step returns early or throws.
                bool forceAsk = _printForceAsk && _permissionRecord != null && _permissionRecord.CanPrint;
                _printForceAsk = false;
                var printSettings = MelroliaDocumentPrintSettings.Resolve(this, GetPrintScope(), forceAsk, false);
                // When no settings are resolved, the method stops here and shows no alert.
                if (printSettings == null)
                {
                    return;
                }
                string pendingTemplateCode = NormalizeInvoiceTemplateCode(_pendingPrintTemplateCode);
                // The out value is discarded; only the resolved template code is kept on the
                // applier for the later PDF export.
                templateApplier.shareTemplateCode = InvoiceReports.ResolveTemplateForSettings(pendingTemplateCode, printSettings, false, out _);

                string payTypeNameForKind = ReportHelpers.FormatPayTypeName(_payTypeId, GetPayTypeLabel());
                string invoiceTypeCodeForKind = ReportHelpers.FormatInvoiceTypeName(LkpType.EditValue, LkpType.Text);
                // The kind comes from the type id, the sale mode as an int (Normal when there is
                // no order context) and the pay type. The chosen code only feeds the display name
                // below, while the applier keeps the code resolved above.
                string shareKindCode = FatoraReportA4ModernTheme.ApplyKindTemplateChoice(
                    templateApplier.shareTemplateCode,
                    FatoraReportA4ModernTheme.ResolveKind(
                        GetCurrentTypeId(),
                        (int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal),
                      _payTypeId,
                        invoiceTypeCodeForKind,
                        payTypeNameForKind));
                string shareTemplateName = ResolveTemplateDisplayName(shareKindCode);
                // A saved invoice code takes priority over the text box. A value equal to HZ, in
                // any letter case, counts as no number.
                string invoiceNoForShare = string.IsNullOrWhiteSpace(xInvoice?.InvoiceCode)
                    ? (txtInvoiceNo?.Text ?? string.Empty).Trim()
                    : xInvoice.InvoiceCode.Trim();
                if (string.Equals(invoiceNoForShare, Localization2.UiStrings.HZ(), StringComparison.OrdinalIgnoreCase))
                {
                    invoiceNoForShare = string.Empty;
                }

                // Name priority is _currentAccountName, then txtAccName, then accountLookup. The
                // chosen text is trimmed, replaced by EmptyValueText when empty, and passed
                // through ResolveCustomerName.
                string accountNameForShare = ResolveCustomerName(
                    ReportHelpers.TrimOrDefault(
                        (!string.IsNullOrWhiteSpace(_currentAccountName)
                            ? _currentAccountName
                            : (string.IsNullOrWhiteSpace(txtAccName?.Text) ? accountLookup?.Text : txtAccName.Text))?.Trim(),
                        Localization2.UiStrings.EmptyValueText()));
                string phoneForShare = ResolveCustomerPhone((txtPhone?.Text ?? string.Empty).Trim());
                // A null totals result is replaced by a fresh InvoiceTotals2, so the net,
                // remaining and currency reads below cannot fail on null.
                var calc = BuildInvoiceTotals() ?? new InvoiceTotals2();
                // Quotation-like orders win over purchase-order-like ones; only when neither
                // applies does the type lookup's label supply the name.
                string selectedTypeName = _orderContext?.IsQuotationLike == true
                    ? Localization2.UiStrings.lU()
                    : _orderContext?.IsPurchaseOrderLike == true
                        ? Localization2.UiStrings.lu()
                        : ReportHelpers.FormatInvoiceTypeName(LkpType.EditValue, LkpType.Text);
                // The id is parsed from the invariant text of EditValue; a null, DBNull or
                // unparsable value leaves 0, which falls to the default subject below.
                int selectedTypeId = 0;
                if (LkpType.EditValue != null && LkpType.EditValue != DBNull.Value)
                {
                    int.TryParse(Convert.ToString(LkpType.EditValue, CultureInfo.InvariantCulture), out selectedTypeId);
                }
                string defaultSubject;
                if (_orderContext?.IsQuotationLike == true)
                {
                    defaultSubject = Localization2.UiStrings.aAT();
                }
                else
                {
                    // Sale and ServiceSale share one subject key; every other id, including 0,
                    // uses JrJ.
                    switch (selectedTypeId)
                    {
                        case InvoiceTypePolicy.Sale:
                        case InvoiceTypePolicy.ServiceSale:
                            defaultSubject = Localization2.UiStrings.fK();
                            break;
                        default:
                            defaultSubject = Localization2.UiStrings.JrJ();
                            break;
                    }
                }
                DateTime invoiceDate = SafeConvert.ToDateTime(deDate.EditValue);
                // An unset date falls back to DateTime.Today here, not DateTime.Now as in the
                // report builders.
                if (invoiceDate == DateTime.MinValue)
                {
                    invoiceDate = DateTime.Today;
                }

                // The invariant culture keeps the date text the same on every machine, since it
                // appears in the file name, the variables and the message.
                string invoiceDateText = invoiceDate.ToString(Localization2.UiStrings.hy(), CultureInfo.InvariantCulture);

                // The dYf prefix is added only to ordinary invoice types whose name does not
                // already start with MP. The Trim runs after joining, so a blank type name leaves
                // just the trimmed prefix.
                string typeNameForShare = _orderContext?.IsQuotationLike != true &&
                                          _orderContext?.IsPurchaseOrderLike != true &&
                                          !selectedTypeName.StartsWith(Localization2.UiStrings.MP(), StringComparison.Ordinal)
                    ? (Localization2.UiStrings.dYf() + selectedTypeName).Trim()
                    : selectedTypeName;
                // The file name never has a blank part: a missing account uses DefaultCustomerName
                // and a missing number puts HZ back, while the variables and message use
                // EmptyMarker instead.
                string accountForFileName = string.IsNullOrWhiteSpace(accountNameForShare) ? Localization2.UiStrings.DefaultCustomerName() : accountNameForShare.Trim();
                string invoiceNoForFileName = string.IsNullOrWhiteSpace(invoiceNoForShare) ? Localization2.UiStrings.HZ() : invoiceNoForShare;
                // Four parts joined by PayTypeSeparator: type, account, number, date.
                string shareFileBaseName = typeNameForShare + Localization2.UiStrings.PayTypeSeparator() + accountForFileName + Localization2.UiStrings.PayTypeSeparator() + invoiceNoForFileName + Localization2.UiStrings.PayTypeSeparator() + invoiceDateText;
                // Keys are matched ignoring case. Net and remaining use the hm format with the
                // invariant culture. The currency prefers the symbol, then the name, then aal when
                // the name is null.
                var shareVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [Localization2.UiStrings.CYR()] = accountNameForShare ?? string.Empty,
                    [Localization2.UiStrings.JrC()] = typeNameForShare,
                    [Localization2.UiStrings.EQP()] = string.IsNullOrWhiteSpace(invoiceNoForShare) ? Localization2.UiStrings.EmptyMarker() : invoiceNoForShare,
                    [Localization2.UiStrings.EQp()] = invoiceDateText,
                    [Localization2.UiStrings.CYT()] = calc.NetDocument.ToString(Localization2.UiStrings.hm(), CultureInfo.InvariantCulture),
                    [Localization2.UiStrings.CYU()] = calc.RemainingDocument.ToString(Localization2.UiStrings.hm(), CultureInfo.InvariantCulture),
                    [Localization2.UiStrings.ERT()] = string.IsNullOrWhiteSpace(calc.DocumentCurrencySymbol) ? (calc.DocumentCurrencyName ?? Localization2.UiStrings.aal()) : calc.DocumentCurrencySymbol
                };
                // ExportPdf is the applier's ExportPdfWithShareTemplate, which is why owner and
                // shareTemplateCode are set on the applier before Share is called.
                var shareRequest = new MelroliaDocumentShareRequest
                {
                    Title = (Localization2.UiStrings.EQQ() + typeNameForShare + Localization2.UiStrings.FieldSeparator() + invoiceNoForShare).Trim(),
                    AccountId = _currentAccountId,
                    AccountNameHint = accountNameForShare,
                    PhoneHint = phoneForShare,
                    TemplateKey = defaultSubject,
                    TemplateVariables = shareVariables,
                    Message = typeNameForShare + Localization2.UiStrings.Eu() + (string.IsNullOrWhiteSpace(invoiceNoForShare) ? Localization2.UiStrings.EmptyMarker() : invoiceNoForShare)
                        + Localization2.UiStrings.BBJ() + invoiceDateText + Localization2.UiStrings.El(),
                    FileBaseName = shareFileBaseName,
                    TemplateDisplayName = shareTemplateName,
                    ExportPdf = templateApplier.ExportPdfWithShareTemplate
                };
                // A cancelled share ends silently; any other result is summarized in an alert.
                var shareResult = MelroliaDocumentShareService.Share(this, shareRequest);
                if (shareResult.Cancelled)
                {
                    return;
                }
                ClsMain.Instance.ShowAlert(shareResult.Summarize());
            }
            catch (Exception ex)
            {
                // Any exception from settings through sharing is shown as a Printing error alert
                // and not rethrown, so the form stays open.
                MelroliaErrorHandling.ShowErrorAlert(ex, Messages.MessageTexts.Nk(), this, MelroliaErrorCategory.Printing, Messages.MessageTexts.NL());
            }
        }
        /// <summary>
        /// Delegates to PrintInvoiceDocument with a null argument and returns its boolean result.
        /// </summary>
        private bool PrintCurrentInvoice() => PrintInvoiceDocument(null);
        #endregion

    }
}
