/*
 * Prints, previews or exports to PDF the invoice open in the form, then sends the follow-up prints
 * a restaurant sale can need. PrintInvoiceDocument reads the form fields and _orderContext, picks
 * a template and builds one of three report families: a restaurant report, an allowed-template
 * invoice, or a paper-type report. The printed path then runs, in order, category split receipts,
 * kitchen tickets, an auto copy receipt, a prep order and OfferWarrantyCertificates. Each
 * follow-up method catches and logs its own exceptions, so one failed side print doesn't stop the
 * next. The one-shot fields _pendingPrintTemplateCode and _printForceAsk are cleared on every
 * print attempt that passes the permission and data checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraReports.UI;
using App;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppReborts.Foater;
using RalveDor.AppReports.Common;
using RalveDor.AppReports.Report;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// A blank or null exportFilePath means print or preview; any other value means export a
        /// PDF to that path. Returns false when printing isn't permitted, there are no lines, the
        /// settings dialog is cancelled, the main print call fails, or an exception is caught.
        /// </summary>
        private bool PrintInvoiceDocument(string exportFilePath)
        {
            // The export path skips the print-settings dialog, the print counter, the reprint
            // watermark, every print override and all follow-up prints.
            bool exporting = !string.IsNullOrWhiteSpace(exportFilePath);
            try
            {
                // The recorder carries the invoice code, id and print number, and its RecordPrint
                // method becomes the OnPrinted callback, so a print is only recorded when the
                // print center reports one.
                var printPipeline = new PrintCompletedRecorder();

                // A missing permission record is treated the same as a refused print permission.
                if (_permissionRecord == null || !_permissionRecord.CanPrint)
                {
                    ShowWarningMessage(Localization2.UiStrings.PrintNotAllowedText());
                    return false;
                }

                // This one copy of the lines is passed to every report builder and side print
                // below, so all of them see the same rows.
                var ib = CopyInvoiceLines();
                if (ib == null || ib.Rows.Count == 0)
                {
                    ShowWarningMessage(Messages.MessageTexts.NoDataText());
                    return false;
                }

                DateTime invDate = SafeConvert.ToDateTime(deDate.EditValue);
                // An unreadable date converts to DateTime.MinValue, which is replaced with the
                // current time.
                if (invDate == DateTime.MinValue)
                    invDate = DateTime.Now;

                // The stored invoice code wins over the text box; a null text box falls back to
                // the empty-value text before trimming.
                printPipeline.fhCode = !string.IsNullOrWhiteSpace(xInvoice?.InvoiceCode)
                    ? xInvoice.InvoiceCode.Trim()
                    : (txtInvoiceNo.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                string receiptVoucherNo = xInvoice?.ReceiptNo ?? string.Empty;

                // The typed account name wins over the lookup text; the cleaned result then goes
                // through ResolveCustomerName.
                string accItem = string.IsNullOrWhiteSpace(txtAccName.Text)
                    ? accountLookup.Text
                    : txtAccName.Text;
                string LkpAccValue = ReportHelpers.TrimOrDefault(accItem?.Trim(), Localization2.UiStrings.EmptyValueText());
                string invoicePhone = ResolveCustomerPhone((txtPhone.Text ?? Localization2.UiStrings.EmptyValueText()).Trim());
                string invoiceAddress = ResolveCustomerAddress((txtAddress.Text ?? Localization2.UiStrings.EmptyValueText()).Trim());
                LkpAccValue = ResolveCustomerName(LkpAccValue);
                string invoiceNote = (txtNote.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                string InvoiceTypeValue = ReportHelpers.FormatInvoiceTypeName(LkpType.EditValue, LkpType.Text);
                string PayTypeValue = ReportHelpers.FormatPayTypeName(_payTypeId, GetPayTypeLabel());
                // Quotation-like is checked before purchase-order-like, so a context that is both
                // prints as a quotation; either one blanks the pay type label.
                if (_orderContext?.IsQuotationLike ?? false)
                {
                    InvoiceTypeValue = Localization2.UiStrings.QuotationLabel();
                    PayTypeValue = string.Empty;
                }
                else if (_orderContext?.IsPurchaseOrderLike ?? false)
                {
                    InvoiceTypeValue = Localization2.UiStrings.PurchaseOrderLabel();
                    PayTypeValue = string.Empty;
                }
                // TotalPrice only reaches BuildInvoiceReport and BuildReceiptReport; the
                // restaurant and category paths don't use it.
                decimal TotalPrice = ReportHelpers.SumColumnValues(ib, new[]
                {
                    Localization2.UiStrings.QuantityField(),
                    Localization2.UiStrings.QuantityAltField(),
                    Localization2.UiStrings.TotalField()
                });

                // Nothing in this method fills this value, so every builder gets an empty string.
                string profitLossDetail = string.Empty;
                InvoiceTotals2 totals = BuildInvoiceTotals();
                int saleMode = (int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal);
                // The pending template is consumed here and cleared a few lines down, before the
                // settings dialog, so even a cancelled print doesn't reuse it next time.
                string templateCode = NormalizeInvoiceTemplateCode(_pendingPrintTemplateCode);
                if (DaqiqInvoiceKinds.IsSale(GetCurrentTypeId()))
                    templateCode = DaqiqPrintCenterService.ResolveTemplateForSaleMode(templateCode, saleMode, false);
                _pendingPrintTemplateCode = string.Empty;
                printPipeline.printInvoiceId = xInvoice?.InvoiceID ?? 0;
                // Exports always count as print number 1. A number above 1 turns off kitchen
                // tickets and drives the reprint watermark.
                printPipeline.printNumber = exporting ? 1 : DaqiqInvoicePrintIdentityService.ResolvePrintCount(printPipeline.printInvoiceId);
                // These overrides only carry the OnPrinted callback, which is copied into
                // sessionPrintOverrides below.
                DaqiqPrintOverrides printOverrides = exporting
                    ? null
                    : new DaqiqPrintOverrides { OnPrinted = printPipeline.RecordPrint };
                DaqiqPrintOverrides afterTemplateSettingsProbe = null;
                bool holdCtrlForcing = false;
                if (!exporting)
                {
                    // A Ctrl press or the one-shot _printForceAsk flag forces the settings prompt.
                    // The flag is reset before Resolve, so it only affects this one attempt.
                    bool forceAsk = _printForceAsk || DaqiqDocumentPrintSettings.IsControlHeld();
                    _printForceAsk = false;
                    holdCtrlForcing = forceAsk;

                    DaqiqPrintScope scope = GetPrintScope();
                    var resolvedSettings = DaqiqDocumentPrintSettings.Resolve(this, scope, forceAsk, false);
                    // A null result means the user cancelled the settings, so nothing prints.
                    if (resolvedSettings == null)
                        return false;
                    // The template may change for the print scope, and afterTemplateSettingsProbe
                    // returns the printer, copies and preview choices made during that step.
                    templateCode = ResolvePrintTemplateForScope(templateCode, resolvedSettings, scope, holdCtrlForcing, out afterTemplateSettingsProbe);
                }
                // The kind-based template choice applies to both export and print; the kind comes
                // from type id, sale mode, pay type and the two labels built above.
                templateCode = FatoraReportA4ModernTheme.ApplyKindTemplateChoice(
                    templateCode,
                    FatoraReportA4ModernTheme.ResolveKind(GetCurrentTypeId(), saleMode, _payTypeId, InvoiceTypeValue, PayTypeValue));
                // A restaurant template falls back to the default template code whenever
                // restaurant sale modes are hidden.
                if (!DaqiqBusinessTypeService.IsRestaurantSaleModesVisible() && DaqiqPrintCenterService.IsRestaurantTemplateCode(templateCode))
                    templateCode = Localization2.UiStrings.DefaultTemplateCode();

                // ForcePreview can stay null here. Each print path later fills it from its own
                // profile, so the preview setting follows the report actually printed.
                DaqiqPrintOverrides sessionPrintOverrides = exporting
                    ? null
                    : new DaqiqPrintOverrides
                    {
                        ForcePreview = afterTemplateSettingsProbe?.ForcePreview,
                        Copies = afterTemplateSettingsProbe?.Copies,
                        PreserveReportPaper = afterTemplateSettingsProbe?.PreserveReportPaper ?? false,
                        PrinterName = afterTemplateSettingsProbe?.PrinterName,
                        DeviceReceiptPrinterName = afterTemplateSettingsProbe?.DeviceReceiptPrinterName,
                        OnPrinted = printOverrides?.OnPrinted,
                    };

                // Category splitting needs all four conditions: printing, not exporting;
                // restaurant modes visible; a sale kind; and an effective restaurant sale mode.
                bool useRestaurantKitchenSplit = !exporting
                    && DaqiqBusinessTypeService.IsRestaurantSaleModesVisible()
                    && DaqiqInvoiceKinds.IsSale(GetCurrentTypeId())
                    && DaqiqPrintCenterService.IsEffectiveRestaurantSaleMode(saleMode);
                string tmplPeek = DaqiqPrintCenterService.ResolveReportSizeFromTemplate(templateCode);
                // True when the template size is neither the 80mm nor the 58mm value. The
                // configured split mode is only read when this and the split condition both hold;
                // otherwise the mode is off.
                bool macPrintBridgeTemplate =
                    !string.Equals(tmplPeek, Localization2.UiStrings.ReportSize80mm(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(tmplPeek, Localization2.UiStrings.ReportSize58mm(), StringComparison.OrdinalIgnoreCase);
                string invoiceSplitMode = useRestaurantKitchenSplit && macPrintBridgeTemplate
                    ? DaqiqPrintCenterService.GetCustomerSplitMode()
                    : Localization2.UiStrings.SplitModeOff();

                // In categories-only mode the split receipts replace the main invoice. If no
                // receipt prints, PrintCategorySplitReceipts returns false and control falls
                // through to the normal invoice paths below.
                if (string.Equals(invoiceSplitMode, Localization2.UiStrings.SplitModeCategoriesOnly(), StringComparison.OrdinalIgnoreCase))
                {
                    if (sessionPrintOverrides != null && sessionPrintOverrides.ForcePreview == null)
                    {
                        string prof = DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(templateCode);
                        sessionPrintOverrides.ForcePreview = DaqiqDocumentPrintSettings.ResolveEffectiveForcePreview(
                            GetPrintScope(),
                            null,
                            prof,
                            !holdCtrlForcing,
                            holdCtrlForcing);
                    }

                    if (PrintCategorySplitReceipts(ib, totals, printPipeline.fhCode, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides, printPipeline.printInvoiceId, printPipeline.printNumber, false))
                    {
                        // Kitchen tickets go out only on a first print with no forced prompt, so
                        // reprints don't send orders to the kitchen again.
                        if (!holdCtrlForcing && printPipeline.printNumber <= 1)
                            PrintKitchenTickets(ib, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote);
                        PrintAutoCopyReceipt(ib, totals, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides);
                        PrintPrepOrder(ib, invDate, printPipeline.fhCode, LkpAccValue);
                        OfferWarrantyCertificates();
                        return true;
                    }
                }

                // A restaurant template is built by BuildRestaurantReport; the last argument is
                // false here and true for the auto copy receipt.
                if (DaqiqPrintCenterService.IsRestaurantTemplateCode(templateCode))
                {
                    using (var invoiceReport = BuildRestaurantReport(templateCode, ib, totals, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, false))
                    {
                        string invoiceProfileKey = DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(templateCode);
                        // The invoice reference is formatted with the invariant culture; 0 stands
                        // for a missing invoice. The binding key comes from ResolveTemplateFamily
                        // of the report's class name.
                        var restCtx = new InvoicePrintContext
                        {
                            InvoiceReference = (xInvoice?.InvoiceRef ?? 0L).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            InvoiceCode = xInvoice?.InvoiceCode ?? string.Empty,
                            PrintCount = printPipeline.printNumber,
                            ReportTemplateName = invoiceReport.GetType().Name,
                            DocumentBindingKey = ResolveTemplateFamily(invoiceReport.GetType().Name),
                            AppearanceOptions = DaqiqInvoicePrintAppearanceStore.Load()
                        };
                        // Stamps the print identity from this context onto the report before it is
                        // exported or printed.
                        DaqiqInvoicePrintIdentityService.Apply(invoiceReport, restCtx);

                        // An export returns right after writing the PDF. No side prints and no
                        // OfferWarrantyCertificates call follow.
                        if (exporting)
                        {
                            DaqiqPrintCenterService.PrepareReportForPdfExport(invoiceReport, invoiceProfileKey, false);
                            invoiceReport.ExportToPdf(exportFilePath);
                            return true;
                        }

                        if (sessionPrintOverrides != null && sessionPrintOverrides.ForcePreview == null)
                            sessionPrintOverrides.ForcePreview = DaqiqDocumentPrintSettings.ResolveEffectiveForcePreview(GetPrintScope(), null, invoiceProfileKey, !holdCtrlForcing, holdCtrlForcing);
                        // A false result returns at once and skips category receipts, kitchen
                        // tickets, the auto copy, the prep order and OfferWarrantyCertificates.
                        if (!DaqiqPrintCenterService.PrintOrPreview(invoiceReport, invoiceProfileKey, sessionPrintOverrides))
                            return false;
                    }

                    // In categories-after-invoice mode the receipts print after the main report,
                    // with afterMainInvoice true; that turns off the receipts' preview and their
                    // OnPrinted callback.
                    if (string.Equals(invoiceSplitMode, Localization2.UiStrings.SplitModeCategoriesAfterInvoice(), StringComparison.OrdinalIgnoreCase))
                        PrintCategorySplitReceipts(ib, totals, printPipeline.fhCode, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides, printPipeline.printInvoiceId, printPipeline.printNumber, true);

                    if (!holdCtrlForcing && printPipeline.printNumber <= 1)
                        PrintKitchenTickets(ib, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote);
                    PrintAutoCopyReceipt(ib, totals, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides);

                    PrintPrepOrder(ib, invDate, printPipeline.fhCode, LkpAccValue);
                    OfferWarrantyCertificates();
                    return true;
                }

                // Allowed templates use the BuildInvoiceReport overload that takes the template
                // code and the print number.
                if (DaqiqInvoicePrintTemplateService.IsAllowedTemplate(templateCode))
                {
                    using (var invoiceReport = BuildInvoiceReport(templateCode, ib, totals, invDate, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, PayTypeValue, InvoiceTypeValue, TotalPrice, profitLossDetail, printPipeline.printNumber))
                    {
                        string templateProfile = DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(templateCode);
                        if (exporting)
                        {
                            DaqiqPrintCenterService.PrepareReportForPdfExport(invoiceReport, templateProfile, false);
                            invoiceReport.ExportToPdf(exportFilePath);
                            return true;
                        }

                        if (!DaqiqPrintCenterService.PrintOrPreview(invoiceReport, templateProfile, sessionPrintOverrides))
                            return false;
                    }

                    if (string.Equals(invoiceSplitMode, Localization2.UiStrings.SplitModeCategoriesAfterInvoice(), StringComparison.OrdinalIgnoreCase))
                        PrintCategorySplitReceipts(ib, totals, printPipeline.fhCode, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides, printPipeline.printInvoiceId, printPipeline.printNumber, true);

                    if (!holdCtrlForcing && printPipeline.printNumber <= 1)
                        PrintKitchenTickets(ib, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote);
                    PrintAutoCopyReceipt(ib, totals, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides);

                    PrintPrepOrder(ib, invDate, printPipeline.fhCode, LkpAccValue);
                    OfferWarrantyCertificates();
                    return true;
                }

                // The paper-type fallback: A4, A4 official and A5 build an invoice; Pos80 builds a
                // plain receipt; Pos80Barcode and any unknown kind build a receipt with a barcode.
                InvoicePaperType printFormat = GetTemplateKind(templateCode);
                XtraReport report;
                switch (printFormat)
                {
                    case InvoicePaperType.A4:
                    case InvoicePaperType.A4Official:
                    case InvoicePaperType.A5:
                        report = BuildInvoiceReport(printFormat, ib, totals, invDate, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, PayTypeValue, InvoiceTypeValue, TotalPrice, profitLossDetail);
                        break;
                    case InvoicePaperType.Pos80:
                        report = BuildReceiptReport(false, ib, totals, invDate, printPipeline.fhCode, LkpAccValue, invoicePhone, invoiceNote, PayTypeValue, InvoiceTypeValue, TotalPrice, profitLossDetail);
                        break;
                    case InvoicePaperType.Pos80Barcode:
                    default:
                        report = BuildReceiptReport(true, ib, totals, invDate, printPipeline.fhCode, LkpAccValue, invoicePhone, invoiceNote, PayTypeValue, InvoiceTypeValue, TotalPrice, profitLossDetail);
                        break;
                }

                // The report key is read before the using block and serves as the profile for
                // export, preview and printing.
                string reportKey = GetReportKey(report);

                // The reprint watermark is applied with the print number only when printing.
                if (!exporting)
                    DaqiqDraftWatermark.ApplyReprint(report, printPipeline.printNumber);
                using (report)
                {
                    if (exporting)
                    {
                        DaqiqPrintCenterService.PrepareReportForPdfExport(report, reportKey, false);
                        report.ExportToPdf(exportFilePath);
                        return true;
                    }

                    // As in the restaurant path, a preview choice left unset is filled from this
                    // report's profile, using the Ctrl state.
                    if (sessionPrintOverrides != null && sessionPrintOverrides.ForcePreview == null)
                        sessionPrintOverrides.ForcePreview = DaqiqDocumentPrintSettings.ResolveEffectiveForcePreview(GetPrintScope(), null, reportKey, !holdCtrlForcing, holdCtrlForcing);
                    if (!DaqiqPrintCenterService.PrintOrPreview(report, reportKey, sessionPrintOverrides))
                        return false;
                }

                // The follow-up prints repeat in the same order as in the two template paths
                // above.
                if (string.Equals(invoiceSplitMode, Localization2.UiStrings.SplitModeCategoriesAfterInvoice(), StringComparison.OrdinalIgnoreCase))
                    PrintCategorySplitReceipts(ib, totals, printPipeline.fhCode, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides, printPipeline.printInvoiceId, printPipeline.printNumber, true);

                if (!holdCtrlForcing && printPipeline.printNumber <= 1)
                    PrintKitchenTickets(ib, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote);
                PrintAutoCopyReceipt(ib, totals, printPipeline.fhCode, receiptVoucherNo, LkpAccValue, invoicePhone, invoiceAddress, invoiceNote, sessionPrintOverrides);

                PrintPrepOrder(ib, invDate, printPipeline.fhCode, LkpAccValue);
                OfferWarrantyCertificates();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the main path lands here; the operation name and message
                // depend on whether this was an export or a print.
                DaqiqErrorHandling.ShowErrorAlert(
                    ex,
                    exporting ? Messages.MessageTexts.ExportOperationName() : Localization2.UiStrings.PrintOperationName(),
                    this,
                    DaqiqErrorCategory.Printing,
                    exporting ? Messages.MessageTexts.ExportFailedText() : Messages.MessageTexts.PrintFailedText());
                return false;
            }
        }

        /// <summary>
        /// Splits the invoice lines into category buckets and prints one 80mm stub per bucket
        /// through the category receipt profile. Returns true if at least one stub printed, and
        /// false on no buckets, no successful print, or an exception.
        /// </summary>
        private bool PrintCategorySplitReceipts(DataTable ib, InvoiceTotals2 totals, string fhCode,
            string lkpAccValue, string invoicePhone, string invoiceAddress, string invoiceNote,
            DaqiqPrintOverrides printOverrides, int invoiceId, int printNumber, bool afterMainInvoice)
        {
            // Holds the invoice id, code and print number for this run, and lazily holds the
            // OnPrinted callback.
            var ctx = new CategoryPrintState();
            ctx.invoiceId = invoiceId;
            ctx.fhCode = fhCode;
            ctx.printNumber = printNumber;

            try
            {
                // A null totals object becomes an empty one, so later reads such as IsBaseCurrency
                // and RemainingDocument don't throw.
                if (totals == null)
                    totals = new InvoiceTotals2();

                // The report table uses the non-base-currency flag from the totals; it is
                // normalized before partitioning, so buckets see the normalized rows.
                DataTable lines = ReportHelpers.BuildReportTable(ib, !totals.IsBaseCurrency, true);
                InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(lines);
                List<CategoryReceiptBucket> buckets = DaqiqCategoryReceiptSplitter.Partition(lines);
                if (buckets == null || buckets.Count == 0)
                    return false;

                bool showPrices = DaqiqPrintCenterService.GetCustomerSplitShowPrices();
                // The small tolerance treats rounding leftovers as paid: a remaining amount of
                // 0.0005 counts as fully paid, while 0.01 doesn't.
                bool isInvoiceFullyPaid = totals.RemainingDocument <= 0.001m;
                // A missing order context is replaced with a default instance, so sale mode, table
                // and customer fields can be read without null checks.
                var orderContext = _orderContext ?? new InvoiceOrderContextData();
                InvoiceSaleMode saleMode = orderContext.SaleMode;
                string customerShort = ResolveCustomerName(lkpAccValue);
                string customerPh = ResolveCustomerPhone(invoicePhone);
                string customerAdr = ResolveCustomerAddress(invoiceAddress);
                DateTime orderDate = SafeConvert.ToDateTime(deDate.EditValue);
                if (orderDate == DateTime.MinValue)
                    orderDate = DateTime.Now;

                bool anyKitchenPrinted = false;
                for (int i = 0; i < buckets.Count; i++)
                {
                    CategoryReceiptBucket bucket = buckets[i];
                    // Total and Net show the bucket subtotal, while Paid and Remaining are
                    // whole-invoice amounts. The table only appears for hall sales: the display
                    // text if set, else the table number when above 0 (table 7 with a blank
                    // display prints "7").
                    var stubCtx = new RestInvoicePrintContext
                    {
                        InvoiceID = ctx.invoiceId,
                        InvoiceRef = Convert.ToInt64(xInvoice?.InvoiceRef ?? 0L),
                        InvoiceCode = ctx.fhCode ?? string.Empty,
                        InvoiceDate = orderDate,
                        BarcodeValue = ctx.fhCode ?? string.Empty,
                        CashierName = DaqiqInvoicePrintTemplateService.ResolveInvoiceCreatorName(xInvoice?.UserID, AppSettings2.Default?.CurrUserFullName),
                        CompanyName = AppSettings2.Default?.ComName ?? string.Empty,
                        CompanyAddress = AppSettings2.Default?.ComAddress ?? string.Empty,
                        CompanyPhone = AppSettings2.Default?.ComPhone ?? string.Empty,
                        CustomerName = customerShort,
                        CustomerPhone = customerPh,
                        CustomerAddress = customerAdr,
                        OrderCustomerName = orderContext.CustomerName ?? string.Empty,
                        OrderCustomerPhone = orderContext.Phone ?? string.Empty,
                        OrderCustomerAddress = orderContext.Address ?? string.Empty,
                        InvoiceCurrencyName = totals.DocumentCurrencyName ?? string.Empty,
                        InvoiceCurrencySymbol = totals.DocumentCurrencySymbol ?? string.Empty,
                        SaleMode = saleMode,
                        OrderTypeNameAr = RestInvoiceSaleModeHelper.ToArabic(saleMode),
                        OrderTypeNameTr = RestInvoiceSaleModeHelper.ToTurkish(saleMode),
                        OrderTypeNameEn = RestInvoiceSaleModeHelper.ToEnglish(saleMode),
                        DailyOrderNo = orderContext.NeedsDailyOrderNo ? orderContext.DailyOrderNo : null,
                        TableNo = saleMode == InvoiceSaleMode.Hall && !string.IsNullOrWhiteSpace(orderContext.TableDisplay)
                            ? orderContext.TableDisplay
                            : (saleMode == InvoiceSaleMode.Hall && orderContext.TableNo > 0
                                ? orderContext.TableNo.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                : string.Empty),
                        Notes = TrimText(invoiceNote),
                        Total = bucket.Subtotal,
                        Net = bucket.Subtotal,
                        Paid = totals.PaidDocument,
                        Remaining = totals.RemainingDocument,
                        IsCategoryWindowStub = true,
                        WindowStubTitle = bucket.WindowTitle,
                        WindowStubIndex = bucket.StubIndex,
                        WindowStubCount = bucket.TotalStubs,
                        WindowStubShowPrices = showPrices,
                        InvoiceIsFullyPaid = isInvoiceFullyPaid
                    };

                    using (var report = new RptRestaurantSmart80mm(false))
                    {
                        report.BindData(bucket.ItemsTable, stubCtx);
                        // The watermark is only applied on reprints, that is, print numbers above
                        // 1.
                        if (ctx.printNumber > 1)
                            DaqiqDraftWatermark.ApplyReprint(report, ctx.printNumber);

                        // Only the first bucket can preview, and only before the main invoice.
                        // With three buckets and preview on, bucket 0 previews and buckets 1 and 2
                        // print at once. OnPrinted goes on the last bucket only, and only in
                        // categories-only mode, so one print is recorded per invoice. The callback
                        // is created once and cached in ctx.onComplete.
                        var bucketPrintOverrides = new DaqiqPrintOverrides
                        {
                            ForcePreview = !afterMainInvoice && i == 0 && printOverrides != null && printOverrides.ForcePreview.GetValueOrDefault(),
                            PreserveReportPaper = true,
                            Copies = 1,
                            PrinterName = printOverrides?.PrinterName,
                            DeviceReceiptPrinterName = printOverrides?.DeviceReceiptPrinterName,
                            OnPrinted = afterMainInvoice || i != buckets.Count - 1 ? null : ctx.onComplete ?? (ctx.onComplete = ctx.RecordPrintWithCode),
                        };

                        // Any successful bucket makes the whole call count as printed, even if
                        // other buckets fail.
                        if (DaqiqPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.CategoryReceiptProfileKey(), bucketPrintOverrides))
                            anyKitchenPrinted = true;
                    }
                }

                return anyKitchenPrinted;
            }
            catch (Exception ex)
            {
                // Logged as a warning only. In categories-only mode the false result sends the
                // caller on to the main invoice print.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, Messages.MessageTexts.CategoryReceiptsOperation(), Localization2.UiStrings.PrintingModule(), null, Messages.MessageTexts.CategoryReceiptsFailed(), null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Sends kitchen tickets for restaurant sales. Each guard returns quietly: hidden
        /// restaurant modes, a non-restaurant sale mode, a non-sale kind, no lines, or an auto-copy
        /// mode other than kitchen or both.
        /// </summary>
        private void PrintKitchenTickets(DataTable ticketLines, string customerShortName, string customerPhone, string customerAddress, string invoiceNote)
        {
            try
            {
                if (!DaqiqBusinessTypeService.IsRestaurantSaleModesVisible())
                    return;

                InvoiceSaleMode kitchenSaleMode = _orderContext?.SaleMode ?? InvoiceSaleMode.Normal;
                if (!DaqiqPrintCenterService.IsEffectiveRestaurantSaleMode((int)kitchenSaleMode))
                    return;

                if (!DaqiqInvoiceKinds.IsSale(GetCurrentTypeId()))
                    return;

                if (ticketLines == null || ticketLines.Rows.Count == 0)
                    return;

                string autoCopy = DaqiqPrintCenterService.GetRestaurantAutoCopyMode();
                if (!string.Equals(autoCopy, Localization2.UiStrings.AutoCopyKitchen(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(autoCopy, Localization2.UiStrings.AutoCopyBoth(), StringComparison.OrdinalIgnoreCase))
                    return;

                RestaurantOrderKind kind;
                // TakeAway and Delivery map to their own kinds; Hall and every other sale mode
                // print as dine-in.
                switch (kitchenSaleMode)
                {
                    case InvoiceSaleMode.TakeAway:
                        kind = RestaurantOrderKind.Takeaway;
                        break;
                    case InvoiceSaleMode.Delivery:
                        kind = RestaurantOrderKind.Delivery;
                        break;
                    default:
                        kind = RestaurantOrderKind.DineIn;
                        break;
                }

                // A positive daily order number wins; otherwise the invoice id is used, or 0 when
                // there is no invoice.
                long orderNo = _orderContext?.DailyOrderNo.HasValue == true && _orderContext.DailyOrderNo.Value > 0
                    ? _orderContext.DailyOrderNo.Value
                    : (xInvoice?.InvoiceID ?? 0);
                // The table is only filled for hall sales: trimmed display text first, then the
                // table number when above 0, else empty.
                string tableDisplay = kitchenSaleMode == InvoiceSaleMode.Hall
                    ? (_orderContext != null && !string.IsNullOrWhiteSpace(_orderContext.TableDisplay)
                        ? _orderContext.TableDisplay.Trim()
                        : (_orderContext != null && _orderContext.TableNo > 0 ? _orderContext.TableNo.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty))
                    : string.Empty;
                // Order-context values win over the form values passed in. The anonymous and
                // default customer names are blanked so they don't appear on the ticket.
                string customerName = !string.IsNullOrWhiteSpace(_orderContext?.CustomerName) ? _orderContext.CustomerName.Trim() : (customerShortName ?? string.Empty).Trim();
                if (string.Equals(customerName, Localization2.UiStrings.AnonymousCustomerText(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(customerName, Localization2.UiStrings.AnonymousCustomerAltText(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(customerName, Localization2.UiStrings.DefaultCustomerName(), StringComparison.OrdinalIgnoreCase))
                    customerName = string.Empty;
                string custPhone = !string.IsNullOrWhiteSpace(_orderContext?.Phone) ? _orderContext.Phone.Trim() : (customerPhone ?? string.Empty).Trim();
                string custAddress = !string.IsNullOrWhiteSpace(_orderContext?.Address) ? _orderContext.Address.Trim() : (customerAddress ?? string.Empty).Trim();
                string orderNote = !string.IsNullOrWhiteSpace(_orderContext?.OrderNotes) ? _orderContext.OrderNotes.Trim() : (invoiceNote ?? string.Empty).Trim();

                DaqiqKitchenTicketPrinter.PrintPosInvoiceKitchenTickets(
                    orderNo, kind, tableDisplay, customerName, custPhone, custAddress, orderNote, ticketLines);
            }
            catch (Exception ex)
            {
                // A kitchen ticket failure is only logged, so the auto copy, prep order and
                // OfferWarrantyCertificates still run.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, Messages.MessageTexts.KitchenTicketsOperation(), Localization2.UiStrings.PrintingModule(), null, Messages.MessageTexts.KitchenTicketsFailed(), null, null, null, DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Prints one restaurant receipt copy with a fixed template and profile. It runs only for
        /// restaurant sale modes on sale kinds, when the auto-copy mode is receipt or both.
        /// </summary>
        private void PrintAutoCopyReceipt(DataTable ib, InvoiceTotals2 totals, string fhCode, string receiptVoucherNo, string customerShortName, string customerPhone, string customerAddress, string invoiceNote, DaqiqPrintOverrides printOverrides)
        {
            try
            {
                if (!DaqiqBusinessTypeService.IsRestaurantSaleModesVisible())
                    return;

                if (!DaqiqPrintCenterService.IsEffectiveRestaurantSaleMode((int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal)))
                    return;

                if (!DaqiqInvoiceKinds.IsSale(GetCurrentTypeId()))
                    return;

                string autoCopy = DaqiqPrintCenterService.GetRestaurantAutoCopyMode();
                if (!string.Equals(autoCopy, Localization2.UiStrings.AutoCopyReceipt(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(autoCopy, Localization2.UiStrings.AutoCopyBoth(), StringComparison.OrdinalIgnoreCase))
                    return;

                using (var report = BuildRestaurantReport(Localization2.UiStrings.AutoCopyReceiptTemplateCode(), ib, totals, fhCode, receiptVoucherNo, customerShortName, customerPhone, customerAddress, invoiceNote, true))
                {
                    // Preview follows the session choice if one was made, else the auto copy
                    // profile's ShowPreview, else false. No printer name is passed, so the printer
                    // comes from the profile key.
                    var ticketOverrides = new DaqiqPrintOverrides
                    {
                        ForcePreview = printOverrides?.ForcePreview ?? (SettingsService.Printing.PrintProfiles.GetProfileOrGlobal(Localization2.UiStrings.AutoCopyReceiptProfileKey())?.ShowPreview ?? false),
                        PreserveReportPaper = true,
                        Copies = 1,
                    };
                    // The result is ignored, so a failed copy doesn't stop the prep order or
                    // OfferWarrantyCertificates.
                    DaqiqPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.AutoCopyReceiptProfileKey(), ticketOverrides);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, Messages.MessageTexts.AutoCopyReceiptOperation(), Localization2.UiStrings.PrintingModule(), null, Messages.MessageTexts.AutoCopyReceiptFailed(), null, null, null, DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Reads ShowPreview from the invoices print profile config; a missing config means no
        /// preview.
        /// </summary>
        private static bool ShouldShowPreview()
        {
            return SettingsService.GetConfig(Localization2.UiStrings.InvoicesPrintProfileKey())?.ShowPreview ?? false;
        }

        /// <summary>
        /// Prints the A4 prep order when its setting is on, which it isn't by default. It reads the
        /// type straight from LkpType, with -1 when empty, and skips quotation-like and
        /// purchase-order-like orders.
        /// </summary>
        private void PrintPrepOrder(DataTable ib, DateTime fhDate, string fhCode, string LkpAccValue)
        {
            try
            {
                if (!DaqiqSettingsService.GetBool(Localization2.UiStrings.ShowPrepOrderSettingKey(), false))
                    return;
                if (!DaqiqInvoiceKinds.IsSale(SafeConvert.ToInt(LkpType.EditValue ?? (object)(-1))))
                    return;
                if ((_orderContext?.IsQuotationLike ?? false) || (_orderContext?.IsPurchaseOrderLike ?? false))
                    return;

                using (var xReport = new PrepOrderReportA4())
                {
                    // The store name comes from the LkpStore text, or an empty string when there
                    // is none.
                    xReport.BindData(ib, AppSettings2.Default?.ComName ?? string.Empty, fhCode, fhDate, LkpAccValue, LkpStore?.Text ?? string.Empty);
                    DaqiqPrintCenterService.PrintOrPreview(xReport, Localization2.UiStrings.InvoicesPrintProfileKey(), new DaqiqPrintOverrides { ForcePreview = ShouldShowPreview() });
                }
            }
            catch (Exception ex)
            {
                // Unlike the other side prints, a failure here is logged as an error and the user
                // sees an info message.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, Messages.MessageTexts.PrepOrderOperation(), Localization2.UiStrings.PrintingModule(), null, Messages.MessageTexts.PrepOrderFailed(), null, null, null, DaqiqErrorSeverity.Error);
                ShowInfoMessage(Messages.MessageTexts.PrepOrderPrintFailedMessage());
            }
        }
    }
}
