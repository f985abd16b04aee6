/*
 * Runs the save-time checks for an invoice (changed line prices, a changed cash account or pay
 * type, the customer credit limit) and turns the open invoice into a printable DevExpress report.
 * The checks read the shared `_permissionRecord` first, and each returns true as soon as a
 * permission or a non-applicable case lets the save through. Printing works in steps: a template
 * code is resolved to a paper type, and `BuildInvoiceTotals` collects the header amounts in both
 * document and base currency. `CopyInvoiceLines` supplies the detail rows, and
 * `BuildInvoiceReport` or `BuildReceiptReport` fills the matching report class. Much of the state
 * is shared fields (`xInvoice`, `Lines`, the `_hdr*` amounts, `_payTypeId`, `_dtCurrencies`), so
 * the results reflect the form as it is when they are called.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using System.Linq;
using DevExpress.XtraEditors.Controls;
using MySql.Data.MySqlClient;
using DevExpress.XtraReports.UI;
using RalveDor.AppReborts.Foater;
using RalveDor.Classes;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using System.Diagnostics;
using DevExpress.XtraEditors.Controls;
using RalveDor.Properties;
using RalveDor.Functions;
using RalveDor.Models;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraPrinting; // للتحكم في الطباعة والمعاينة
using RalveDor.Helper;
using RalveDor.UI.Fonts;
using RalveDor.Permission;
using dc = System.Diagnostics.Debug;
using System.Runtime.InteropServices;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Others;
using RalveDor.AppReborts.Foater;
using DevExpress.Data.Filtering;
using Localization2;
using Messages;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// A user whose permission record allows price changes passes at once. Otherwise, only
        /// Sale, SaleReturn and StockIssue invoices are checked. Every other type returns true
        /// without looking at the lines.
        /// </summary>
        private bool ValidateLinePrices()
        {
            var pr = _permissionRecord;
            if(pr != null && pr.CanChangePrice)
                return true;
            int typ = GetCurrentTypeId();
            switch(typ)
            {
                case InvoiceTypePolicy.Sale:
                case InvoiceTypePolicy.SaleReturn:
                case InvoiceTypePolicy.StockIssue:
                    break;
                default:
                    return true;
            }

            // `CheckPermission` can run once for each line whose price differs, and the first
            // refusal stops the loop and rejects the save.
            foreach(DataRow row3 in Lines.Rows)
            {
                // Deleted rows are skipped because reading a field of a deleted `DataRow` throws.
                if (row3 == null || row3.RowState == DataRowState.Deleted)
                    continue;
                // Lines marked as special price are allowed any price and are never checked.
                if (SafeConvert.ToBoolean(row3[ReportGridCols.IsSpecialPrice]))
                    continue;
                decimal unitPrice3   = SafeConvert.ToDecimal(row3[UiStrings.PriceField()]);
                decimal suggestedPrice3 = GetExpectedUnitPrice(row3);
                // An expected price of zero or less means there is no reference price, so the line
                // cannot be judged and is skipped.
                if (suggestedPrice3 <= 0m)
                    continue;
                // Example: an entered price of 10.00 against an expected 9.50 gives a difference
                // of 0.50, which is above 0.0001 and triggers the check. An entered 9.50005 gives
                // 0.00005 and passes.
                decimal diff = Math.Abs(unitPrice3 - suggestedPrice3);
                decimal tolerance = (decimal)0.0001;
                if (diff <= tolerance)
                    continue;
                // When the line has an item code, the code is placed inside the message. When the
                // code is blank, a generic admin-only message is used instead.
                string cname3 = Convert.ToString(row3[UiStrings.ItemCodeField()] ?? string.Empty);
                string adminMsg = string.IsNullOrWhiteSpace(cname3)
                    ? MessageTexts.YouCanChangePriceOnlyAdmin()
                    : MessageTexts.YouCanOnlyChangePriceForAdmin() + cname3 + MessageTexts.PriceAdmin();
                // The two selectors name the permission that allows the change and the flag that
                // asks for supervisor approval. A false result rejects the whole invoice, not just
                // this line.
                if (!CheckPermission(k => k.CanChangePrice, r => r.RequireSupervisorChangePrice,
                    MessageTexts.SuccessChangPriceCaption(), adminMsg,
                    ReportGridCols.UnitPrice))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs only when `checkChanges` is true, and only when there is a loaded invoice
        /// (`xInvoice`) to compare against.
        /// </summary>
        private bool ValidateAccountAndPayTypeChange(bool checkChanges)
        {
            if (checkChanges)
            {
                // An account value of zero or less in the lookup skips the account comparison
                // entirely.
                int newCashAcc = SafeConvert.ToInt(accountLookup.EditValue);
                if (newCashAcc > 0 && xInvoice != null)
                {
                    var oldCashId = xInvoice.AccID;
                    // When the saved invoice has no account, any positive new account counts as a
                    // change. Example: saved null and new 15 gives cashChanged = true.
                    bool cashChanged = oldCashId.HasValue ? (newCashAcc != oldCashId.Value) : (newCashAcc > 0);
                    // Changing the cash account is gated by the same check used for returning an
                    // invoice.
                    if (cashChanged && !CanReturnInvoice(null))
                        return false;
                }
                // Changing the pay type is gated by the invoice-delete check.
                if (xInvoice != null && _payTypeId != xInvoice.InvoicePayType && !CanDeleteInvoice(null))
                    return false;
            }
            return true;
        }

        /// <summary>خزنة: إما خزنتك المعتمدة أو استثناء CanChangeCashAccount عند التعديل.</summary>
        private bool CanChangeCashBox()
        {
            // A null permission record means no exception is granted.
            var pr = _permissionRecord;
            return pr != null && pr.CanChangeCashAccount;
        }

        /// <summary>تغيير الخزنة وطريقة الدفع عند حفظ تعديل فاتورة: خزنة CanChangeCashAccount لا تصلح لطريقة الدفع (إلا المشرف).</summary>
        private bool CheckApprovalContext(InvoiceTotalsApprovalContext context)
        {
            // New invoices, and calls without a context, are not checked here.
            if (context == null || !context.IsEditMode)
                return true;
            // The pay-type check runs first. When both the pay type and the cash box changed, the
            // cash-box warning only shows if the pay-type check passes.
            if (context.PayTypeChanged && !CanDeleteInvoice(null))
                return false;
            if (context.CashBoxChanged && !CanChangeCashBox())
            {
                ShowWarningMessage(MessageTexts.S0AsCashAccountUserMsg());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies only to sale invoice types with a positive remaining amount and a chosen
        /// account, and only to users without the credit-limit bypass.
        /// </summary>
        private bool CheckCreditLimit(bool isEdit)
        {
            if (!MelroliaInvoiceKinds.IsSale(GetCurrentTypeId()))
                return true;
            decimal remaining = SafeConvert.ToDecimal(_hdrRemaining);
            if (remaining <= 0m)
                return true;
            int accId = SafeConvert.ToInt(accountLookup.EditValue);
            if (accId <= 0)
                return true;
            var pr = _permissionRecord;
            if (pr != null && pr.CanExceedCreditLimit)
                return true;

            // The cached `customerCreditLimit` is used first. The database is read only when the
            // cached value is zero or less.
            decimal creditLimit = customerCreditLimit;
            if (creditLimit <= 0)
            {
                var o = xInvoice.xClsDb.ExecuteScalar(
                    "SELECT IFNULL(CreditLimit,0) FROM tblaccounts WHERE AccID = @accID",
                    new MySql.Data.MySqlClient.MySqlParameter("@accID", accId));
                creditLimit = o == null || o == DBNull.Value ? 0 : Convert.ToDecimal(o);
            }

            // A limit of zero or less means the account has no credit limit.
            if (creditLimit <= 0)
                return true;

            decimal prevBal = xInvoice.Data_Get_AccountBalance(accId);

            // When editing, the remaining amount already saved for this invoice is taken out of
            // the balance so it is not counted twice. Example: limit 1000, balance 700 of which
            // 200 is this invoice's old remainder, new remaining 300: prevBal becomes 500, and 500
            // + 300 = 800, which passes.
            if (isEdit && _currentInvoiceId > 0)
            {
                var currentRemOld = xInvoice.xClsDb.ExecuteScalar(
                    "SELECT IFNULL(InvoiceRemender,0) FROM tblinvoicecach5 WHERE InvoiceID = @id",
                    new MySql.Data.MySqlClient.MySqlParameter("@id", _currentInvoiceId));
                decimal oldRem = currentRemOld == null || currentRemOld == DBNull.Value ? 0 : Convert.ToDecimal(currentRemOld);
                prevBal -= oldRem;
            }

            // With the same numbers and a new remaining of 600, 500 + 600 = 1100 exceeds 1000. The
            // available credit is then max(0, 1000 − 500) = 500.
            if (prevBal + remaining > creditLimit)
            {
                // The available credit is clamped at zero when the balance is already over the
                // limit.
                decimal availableCredit = Math.Max(0, creditLimit - prevBal);
                // When supervisor approval is required, the save continues if a supervisor
                // approves. Otherwise the user is only warned and the save is refused.
                if (pr != null && pr.RequireSupervisorCreditOver)
                {
                    string msg = string.Format(MessageTexts.YouCanSuggestExceedingCreditLimitByValue(), remaining, availableCredit)
                                 + string.Format(MessageTexts.balanceis(), prevBal, creditLimit);
                    if (!RequireSupervisor(msg, UiStrings.PermSaleCreditOverApprove()))
                        return false;
                }
                else
                {
                    ShowWarningMessage(string.Format(MessageTexts.ExceedingCreditLimitByValue(), remaining, availableCredit)
                      + string.Format(MessageTexts.balanceis(), prevBal, creditLimit));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive substring search. Farsi is tested before English, and any other code
        /// falls back to Arabic. `templateCode` must not be null, because `IndexOf` is called on it
        /// directly.
        /// </summary>
        private static string ResolveTemplateFamily(string templateCode)
        {
            if (templateCode.IndexOf(TemplatePaths.InvoiceFarsi, StringComparison.OrdinalIgnoreCase) >= 0)
                return StandardInvoiceLanguages.Codes.Farsi;
            if (templateCode.IndexOf(TemplatePaths.InvoiceEnglish, StringComparison.OrdinalIgnoreCase) >= 0)
                return StandardInvoiceLanguages.Codes.English;
            return StandardInvoiceLanguages.Codes.Arabic;
        }


        // ===== Print =====
        private InvoicePaperType GetTemplateKind(string templateCode = null)
        {
            // A template code passed in, trimmed, takes priority. Otherwise the effective Arabic
            // standard-invoice code is used, based on the saved setting or on A4 general when the
            // setting is null.
            string code = !string.IsNullOrWhiteSpace(templateCode)
                ? templateCode.Trim()
                : MelroliaPrintCenterService.GetEffectiveStandardInvoiceTemplateCode(MelroliaPrintCenterService.KeyArabic, App.AppSettings2.Default.InvoicePrintTemplate ?? TemplatePaths.StandardInvoiceA4Ganeral).Trim();

            // The switch uses exact, case-sensitive matching, so any other code, including a
            // different-cased one, prints as A4.
            return code switch
            {
                TemplatePaths.StandardInvoiceA4Ganeral => InvoicePaperType.A4,
                TemplatePaths.StandardInvoiceA4Official => InvoicePaperType.A4Official,
                TemplatePaths.StandardInvoicePos80mm => InvoicePaperType.Pos80,
                TemplatePaths.StandardInvoicePos80mmBarcode => InvoicePaperType.Pos80Barcode,
                TemplatePaths.StandardInvoiceA5Ganeral => InvoicePaperType.A5,
                _ => InvoicePaperType.A4
            };
        }

        /// <summary>
        /// Maps a built report back to its template code by its runtime type. Any type not listed,
        /// including the plain 80 mm report, maps to the 80 mm POS code.
        /// </summary>
        private string GetReportKey(XtraReport report)
        {
            if (report is FatoraReportA4Official) return TemplatePaths.StandardInvoiceA4Official;
            if (report is FatoraReportA4Ganeral) return TemplatePaths.StandardInvoiceA4Ganeral;
            if (report is FatoraReportA5Ganeral) return TemplatePaths.StandardInvoiceA5Ganeral;
            if (report is FatoraReport80mmBar) return TemplatePaths.StandardInvoicePos80mmBarcode;
            return TemplatePaths.StandardInvoicePos80mm;
        }

        /// <summary>
        /// The global code comes from the saved invoice template, or from the official template
        /// when the setting is blank. A code from the UI is normalized against it, and a blank UI
        /// code returns the global code unchanged.
        /// </summary>
        private static string NormalizeInvoiceTemplateCode(string templateCodeFromUi)
        {
            string fromUi = (templateCodeFromUi ?? string.Empty).Trim();
            string globalCode = MelroliaPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(
                !string.IsNullOrWhiteSpace(App.AppSettings2.Default?.InvoicePrintTemplate)
                    ? App.AppSettings2.Default.InvoicePrintTemplate.Trim()
                    : TemplatePaths.Official);
            if (!string.IsNullOrWhiteSpace(fromUi))
                return MelroliaPrintCenterService.NormalizeAnyInvoiceTemplateCode(fromUi, globalCode);
            return globalCode;
        }

        /// <summary>
        /// Lookup order: the normalized code in the standard catalog, then in the restaurant
        /// catalog, then the raw input in the standard catalog. Without a match, the method returns
        /// the normalized code itself, or the generic invoice title when that code is blank too.
        /// </summary>
        private static string ResolveTemplateDisplayName(string templateCodeOrKey)
        {
            string code = MelroliaPrintTemplateCatalog.NormalizeTemplateCode(templateCodeOrKey);
            var option = MelroliaPrintTemplateCatalog.Find(code, MelroliaPrintTemplateCatalog.StandardInvoiceTemplates)
                         ?? MelroliaPrintTemplateCatalog.Find(code, MelroliaPrintTemplateCatalog.RestaurantInvoiceTemplates)
                         ?? MelroliaPrintTemplateCatalog.Find(templateCodeOrKey, MelroliaPrintTemplateCatalog.StandardInvoiceTemplates);
            if (option != null && !string.IsNullOrWhiteSpace(option.Text))
                return option.Text.Trim();
            if (!string.IsNullOrWhiteSpace(code))
                return code;
            return MessageTexts.InvoicePro();
        }

        private MelroliaPrintScope GetPrintScope()
        {
            int t = GetCurrentTypeId();
            // A null `_orderContext` makes both tests false, so the scope follows the invoice type
            // alone.
            bool isPO = _orderContext?.IsQuotationLike == true || _orderContext?.IsPurchaseOrderLike == true;
            return MelroliaPrintScopes.ForInvoiceType(t, isPO);
        }

        /// <summary>
        /// Shortcut that always uses the sale-invoice scope with preview off.
        /// </summary>
        internal static string ResolvePrintTemplate(string templateCode, MelroliaDocumentPrintSettingsModel settings, out MelroliaPrintOverrides overrides)
        {
            return ResolvePrintTemplateForScope(templateCode, settings, MelroliaPrintScope.InvoiceSale, false, out overrides);
        }

        internal static string ResolvePrintTemplateForScope(
            string templateCode,
            MelroliaDocumentPrintSettingsModel settings,
            MelroliaPrintScope scope,
            bool printPreview,
            out MelroliaPrintOverrides overrides)
        {
            // `overrides` stays null on the early return, so callers get either no overrides or a
            // fully built object.
            overrides = null;
            string temp = App.InvoiceReports.ResolveTemplateForSettings(templateCode, settings, false, out bool useTemplate);
            string resolved = useTemplate ? temp : templateCode;
            string profile = MelroliaPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(resolved);
            bool? force = MelroliaDocumentPrintSettings.ResolveEffectiveForcePreview(scope, settings, profile, !printPreview, printPreview);
            // When the settings supply no template and do not force preview either way, the
            // caller's code is returned untouched.
            if (!useTemplate && !force.HasValue)
                return templateCode;
            // The copy count is set only when the settings template is used and the settings are
            // marked as set. It is clamped to 1..32767, so Copies 0 gives 1 and 40000 gives 32767.
            overrides = new MelroliaPrintOverrides
            {
                ForcePreview = force,
                Copies = useTemplate && settings != null && settings.IsSet
                    ? (short?)Math.Max(1, Math.Min((int)settings.Copies, short.MaxValue))
                    : null
            };
            return resolved;
        }

        /// <summary>
        /// Finds the currency row by id and returns the first non-blank value among the given
        /// columns, in order and trimmed. Columns the table lacks are skipped. A missing table, an
        /// id of zero or less, or any exception gives an empty string.
        /// </summary>
        private string GetCurrencyColumnValue(int currencyId, params string[] columnNames)
        {
            try
            {
                if (_dtCurrencies == null || _dtCurrencies.Rows.Count == 0 || currencyId <= 0)
                    return string.Empty;
                foreach (DataRow row in _dtCurrencies.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted) continue;
                    if (SafeConvert.ToInt(row[CurrencyCols.CurrID]) != currencyId) continue;
                    // If the matching row has only blank values, the outer loop moves on, so a
                    // later row with the same id can still supply a value.
                    foreach (string col in columnNames)
                    {
                        if (row.Table.Columns.Contains(col))
                        {
                            string v = Convert.ToString(row[col]);
                            if (!string.IsNullOrWhiteSpace(v))
                                return v.Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Names are tried in priority order. If none is found and the id is the base currency, the
        /// default base name from `TrimOrFallback(null)` is returned. Otherwise the English-name
        /// columns are tried before giving up with an empty string.
        /// </summary>
        private string GetCurrencyName(int currencyId)
        {
            string fromDolar = GetCurrencyColumnValue(currencyId, CurrencyCols.CurrDolarName, "Currency_English", CurrencyCols.CurrName);
            if (!string.IsNullOrWhiteSpace(fromDolar))
                return fromDolar;
            // Uses the cached base currency id when it is positive. Otherwise the id is read from
            // the currency UI helper.
            int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            if (currencyId == baseCurrencyId)
                return App.ReportHelpers.TrimOrFallback(null);
            string fromEn = GetCurrencyColumnValue(currencyId, CurrencyCols.Currency_English, "CurrName");
            if (!string.IsNullOrWhiteSpace(fromEn))
                return fromEn;
            return string.Empty;
        }

        /// <summary>
        /// Pay type codes 0–3 map to cash, deferred, both and banking. Any other value shows as
        /// unknown.
        /// </summary>
        private string GetPayTypeLabel()
        {
            switch (_payTypeId)
            {
                case 0: return UiStrings.cash();
                case 1: return UiStrings.DefferInvoice();
                case 2: return UiStrings.Both();
                case 3: return UiStrings.Banking();
                default: return UiStrings.Unknown();
            }
        }

        private App.InvoiceTotals2 BuildInvoiceTotals()
        {
            var totals = new App.InvoiceTotals2();
            totals.CurrencyID = GetDocumentCurrencyId();
            totals.BaseCurrencyID = _baseCurrencyId > 0
                ? _baseCurrencyId
                : _currencyUi.GetBaseCurrencyId();
            totals.ExchangeRate = SafeConvert.ToDecimal(GetExchangeRateValue());
            // A missing or non-positive exchange rate is treated as 1, so base conversions never
            // multiply or divide by zero or a negative number here.
            if (totals.ExchangeRate <= 0m)
                totals.ExchangeRate = 1m;

            totals.BaseCurrencyName = App.CurrencyFormatter.LookupNameByIdOrFallback(totals.BaseCurrencyID, GetCurrencyName(totals.BaseCurrencyID), null, App.ReportHelpers.TrimOrFallback(null));
            totals.BaseCurrencySymbol = App.CurrencyFormatter.LookupSymbolById(totals.BaseCurrencyID, null, null, App.CurrencyFormatter.ResolveDefaultCurrencyName(null));
            totals.DocumentCurrencyName = App.CurrencyFormatter.LookupNameByIdOrFallback(totals.CurrencyID, GetCurrencyName(totals.CurrencyID), null, totals.BaseCurrencyName);
            // The document currency name is resolved by id and then passed through
            // `ChooseCurrencyName` together with the base name and the rate.
            totals.DocumentCurrencyName = App.ReportHelpers.ChooseCurrencyName(totals.DocumentCurrencyName, totals.BaseCurrencyName, totals.ExchangeRate);
            totals.DocumentCurrencySymbol = App.CurrencyFormatter.LookupSymbolById(totals.CurrencyID, null, null, totals.BaseCurrencySymbol);

            // The total comes from the editor control, while every other amount comes from the
            // `_hdr*` header fields.
            totals.TotalDocument = SafeConvert.ToDecimal(spTotalInvoice.EditValue);
            totals.PaidDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrPaid);
            totals.DiscountDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrDiscount);
            totals.AdditionsDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrAdditions);
            totals.TaxDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrTaxAmount);
            totals.WithholdingDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrWithholdingAmount);
            totals.WithholdingPercent = _hdrWithholdingPercent;
            totals.ExpensesDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrExpenses);
            totals.ExpensesBearerId = _hdrExpensesBearerId;
            totals.InvoiceType = GetCurrentTypeId();
            totals.NetDocument = MelroliaDecimalPrecision.ToDecimalOrZero(_hdrNet);
            // The remaining amount is net minus withholding minus paid, floored at zero. Example:
            // net 1000, withholding 50, paid 1200 gives −250, which is stored as 0.
            totals.RemainingDocument = totals.NetDocument - totals.WithholdingDocument - totals.PaidDocument;
            if (totals.RemainingDocument < 0m)
                totals.RemainingDocument = 0m;

            // In base currency every base amount equals its document amount, and the document name
            // and symbol are replaced by the base ones. This overrides what was resolved above.
            if (totals.IsBaseCurrency)
            {
                totals.TotalBase = totals.TotalDocument;
                totals.PaidBase = totals.PaidDocument;
                totals.DiscountBase = totals.DiscountDocument;
                totals.AdditionsBase = totals.AdditionsDocument;
                totals.TaxBase = totals.TaxDocument;
                totals.WithholdingBase = totals.WithholdingDocument;
                totals.ExpensesBase = totals.ExpensesDocument;
                totals.NetBase = totals.NetDocument;
                totals.RemainingBase = totals.RemainingDocument;
                totals.DocumentCurrencyName = totals.BaseCurrencyName;
                totals.DocumentCurrencySymbol = totals.BaseCurrencySymbol;
            }
            else
            {
                // Each amount is converted separately with the same currency pair and rate. The
                // converted base remaining is not recomputed from the converted parts.
                totals.TotalBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.TotalDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.PaidBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.PaidDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.DiscountBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.DiscountDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.AdditionsBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.AdditionsDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.TaxBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.TaxDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.WithholdingBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.WithholdingDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.ExpensesBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.ExpensesDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.NetBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.NetDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
                totals.RemainingBase = MelroliaDecimalPrecision.ToDecimalOrZero(ConvertToBase(Convert.ToDecimal(totals.RemainingDocument), totals.CurrencyID, totals.BaseCurrencyID, Convert.ToDecimal(totals.ExchangeRate)));
            }

            return totals;
        }

        /// <summary>
        /// The loaded invoice's detail table is preferred over the grid's `Lines`. A copy is
        /// returned so report preparation cannot change either source, and null is returned when
        /// both are empty.
        /// </summary>
        private DataTable CopyInvoiceLines()
        {
            if (xInvoice?.Dt_Details != null && xInvoice.Dt_Details.Rows.Count > 0)
                return xInvoice.Dt_Details.Copy();

            if (Lines != null && Lines.Rows.Count > 0)
                return Lines.Copy();

            return null;
        }

        private string GetCostCenterName()
        {
            // No cost center is selected when the id is zero or less.
            int ccId = SafeConvert.ToInt(LkpCostCenter?.EditValue);
            if (ccId <= 0)
                return string.Empty;

            // The lookup's display text is used unless it is blank, or equals the application
            // title or the empty marker.
            string text = (LkpCostCenter?.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(text) &&
                text != UiStrings.AppTitle() &&
                text != UiStrings.EmptyMarker())
                return text;

            // Otherwise the name is looked up by id in the lookup's table. That table must have
            // both the id and the name columns.
            DataTable ccTable = xCostCenter?.Dt_Get_Lkp;
            if (ccTable != null && ccTable.Columns.Contains(CostCenter.Cols.CenterID) && ccTable.Columns.Contains(CostCenter.Cols.CenterName))
            {
                foreach (DataRow row in ccTable.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;
                    if (SafeConvert.ToInt(row[CostCenter.Cols.CenterID]) == ccId)
                        return Convert.ToString(row[CostCenter.Cols.CenterName] ?? string.Empty).Trim();
                }
            }

            return string.Empty;
        }

        private XtraReport BuildInvoiceReport(
            InvoicePaperType printType,
            DataTable dt,
            App.InvoiceTotals2 totals,
            DateTime invoiceDate,
            string capital,
            string name,
            string buyerName,
            string addr,
            string nmaket,
            string templateCode,
            string headerMsg,
            string footerMsg,
            decimal sefrgmale,
            string defaultCurrency)
        {
            // Line amounts are converted when the document is not in base currency. The extended
            // properties carry values the reports read alongside the rows: expenses, the bearer
            // id, the previous balance, and whether a customer account is set.
            DataTable convertedDataForPrint = App.ReportHelpers.BuildReportTable(dt, !totals.IsBaseCurrency, false);
            convertedDataForPrint.ExtendedProperties[DsKeys.ExpensesBase] = totals.ExpensesOnCustomerDocument;
            convertedDataForPrint.ExtendedProperties[DsKeys.ExpensesBaseConverted] = totals.ExpensesBase;
            convertedDataForPrint.ExtendedProperties[DsKeys.ExpensesBearerId] = totals.ExpensesBearerId;
            convertedDataForPrint.ExtendedProperties[DsKeys.FhCustomerPrevBalance] = fhprevbalance;
            convertedDataForPrint.ExtendedProperties[DsKeys.HasCustomerAccount] = (_currentAccountId > 0);
            InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(convertedDataForPrint);
            string templateArabic = TrimText(templateCode);
            // The header message is dropped when `IsCardOrTransfer` matches the footer and header.
            string headerText = App.ReportHelpers.IsCardOrTransfer(footerMsg, headerMsg) ? string.Empty : headerMsg;
            // Only A5 and A4 official have their own branches. Every other paper type, including
            // the POS types, ends up with the A4 general report.
            if(printType == InvoicePaperType.A5)
            {
                var report = new FatoraReportA5Ganeral();
                InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(convertedDataForPrint);
                // The A5 report receives `defaultCurrency` as given. The two A4 reports instead
                // fill in the net amount in words when `defaultCurrency` is blank.
                report.LoadInvoiceData(convertedDataForPrint, invoiceDate, capital, name, buyerName, addr, nmaket, templateArabic, headerText, footerMsg, totals.TotalDocument, totals.PaidDocument, totals.RemainingDocument, totals.NetDocument, totals.DiscountDocument, totals.AdditionsDocument, totals.TaxDocument, (long)(xInvoice?.InvoiceRef ?? 0), totals.DocumentCurrencyName, string.Empty, sefrgmale, defaultCurrency, totals.BaseCurrencyName, totals.ExchangeRate, totals.NetBase, totals.RemainingBase, totals.ExpensesOnCustomerDocument, totals.ExpensesBearerId, totals.DocumentCurrencySymbol, null, GetCostCenterName(), totals.WithholdingDocument, totals.WithholdingPercent);
                report.DataBainding();
                return report;
            }
            else if(printType == InvoicePaperType.A4Official)
            {
                var report = new FatoraReportA4Official();
                report.LoadInvoiceData(convertedDataForPrint, invoiceDate, capital, name, buyerName, addr, nmaket, templateArabic, headerText, footerMsg, totals.TotalDocument, totals.PaidDocument, totals.RemainingDocument, totals.NetDocument, totals.DiscountDocument, totals.AdditionsDocument, totals.TaxDocument, (long)(xInvoice?.InvoiceRef ?? 0), totals.DocumentCurrencyName, string.Empty, sefrgmale, string.IsNullOrWhiteSpace(defaultCurrency) ? App.CurrencyFormatter.FormatAmountInWords(Convert.ToDecimal(totals.NetDocument), totals.DocumentCurrencyName) : defaultCurrency, totals.BaseCurrencyName, totals.ExchangeRate, totals.NetBase, totals.RemainingBase, totals.ExpensesOnCustomerDocument, totals.ExpensesBearerId, totals.DocumentCurrencySymbol, null, GetCostCenterName(), totals.WithholdingDocument, totals.WithholdingPercent);
                report.DataBainding();
                // The previous balance is set after data binding, and only on the A4 reports.
                report.SetPrevBalance(fhprevbalance, totals.DocumentCurrencyName);
                return report;
            }
            var reportA4 = new FatoraReportA4Ganeral();
            // The invoice reference is 0 when no invoice is loaded.
            reportA4.LoadInvoiceData(convertedDataForPrint, invoiceDate, capital, name, buyerName, addr, nmaket, templateArabic, headerText, footerMsg, totals.TotalDocument, totals.PaidDocument, totals.RemainingDocument, totals.NetDocument, totals.DiscountDocument, totals.AdditionsDocument, totals.TaxDocument, (long)(xInvoice?.InvoiceRef ?? 0), totals.DocumentCurrencyName, string.Empty, sefrgmale, string.IsNullOrWhiteSpace(defaultCurrency) ? App.CurrencyFormatter.FormatAmountInWords(Convert.ToDecimal(totals.NetDocument), totals.DocumentCurrencyName) : defaultCurrency, totals.BaseCurrencyName, totals.ExchangeRate, totals.NetBase, totals.RemainingBase, totals.ExpensesOnCustomerDocument, totals.ExpensesBearerId, totals.DocumentCurrencySymbol, null, GetCostCenterName(), totals.WithholdingDocument, totals.WithholdingPercent);
            reportA4.DataBainding();
            reportA4.SetPrevBalance(fhprevbalance, totals.DocumentCurrencyName);

            return reportA4;
        }

        private XtraReport BuildReceiptReport(bool is80MmBarcodeTemplate, DataTable dt, App.InvoiceTotals2 totals, DateTime invoiceDate, string capital, string name, string buyerName, string templateCode, string addr, string footerMsg, decimal sefrgmale, string defaultCurrency)
        {
            // The third argument differs from the invoice path (true here), and none of the
            // expense or balance properties are attached for receipts.
            DataTable convertedDataForPrint = App.ReportHelpers.BuildReportTable(dt, !totals.IsBaseCurrency, true);
            InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(convertedDataForPrint);
            string templateArabic = TrimText(templateCode);
            if (is80MmBarcodeTemplate)
            {
                var report80Bar = new FatoraReport80mmBar();
                // The welcome message comes from the settings, or from `EmptyValueText` when the
                // settings object or the value is null.
                report80Bar.LoadInvoiceData(convertedDataForPrint, invoiceDate, capital, name, buyerName, templateArabic, addr, footerMsg, App.AppSettings2.Default?.DefultMsgTarheeb ?? UiStrings.EmptyValueText(), totals.DocumentCurrencySymbol, totals.TotalDocument, totals.PaidDocument, totals.NetDocument, totals.DiscountDocument, totals.AdditionsDocument, totals.TaxDocument, sefrgmale, (long)(xInvoice?.InvoiceRef ?? 0), defaultCurrency, totals.BaseCurrencyName, totals.ExchangeRate, totals.NetBase, totals.RemainingBase);
                InvoicePrintableItemNormalizer.NormalizeForInvoiceReports(convertedDataForPrint);
                return report80Bar;
            }
            var report80 = new FatoraReport80mm();
            report80.LoadInvoiceData(convertedDataForPrint, invoiceDate, capital, name, buyerName, templateArabic, addr, footerMsg, App.AppSettings2.Default?.DefultMsgTarheeb ?? UiStrings.EmptyValueText(), totals.DocumentCurrencySymbol, totals.TotalDocument, totals.PaidDocument, totals.NetDocument, totals.DiscountDocument, totals.AdditionsDocument, totals.TaxDocument, sefrgmale, (long)(xInvoice?.InvoiceRef ?? 0), defaultCurrency, totals.BaseCurrencyName, totals.ExchangeRate, totals.NetBase, totals.RemainingBase);

            return report80;
        }

        /// <summary>
        /// Case-insensitive exact match on the trimmed code against the five standard invoice
        /// templates. Null or blank gives false.
        /// </summary>
        private static bool IsStandardInvoiceTemplate(string templateCode)
        {
            string c = (templateCode ?? string.Empty).Trim();
            return string.Equals(c, TemplatePaths.StandardInvoicePos80mm, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c, TemplatePaths.StandardInvoicePos80mmBarcode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c, TemplatePaths.StandardInvoiceA4Ganeral, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c, TemplatePaths.StandardInvoiceA4Official, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c, TemplatePaths.StandardInvoiceA5Ganeral, StringComparison.OrdinalIgnoreCase);
        }
    }
}
