/*
 * Renders an A4 sales invoice with the DevExpress report engine: company details in the header,
 * one detail row per invoice item, and a footer of totals, balances, payment terms and currency
 * notes. The caller creates the report, then calls LoadInvoiceData, which sets the item table as
 * DataSource, formats every footer amount through ReportHelpers, writes text into controls
 * directly or looks them up by name, and binds the detail cells last. SetPrevBalance decides
 * whether the previous-balance cells appear. Because LoadInvoiceData also writes
 * FhPrevBalance.Text, whichever of the two runs last decides that cell's text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using App;
using RalveDor.Classes;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using Localization2;

namespace RalveDor.AppReborts.Foater
{
    /// <summary>
    /// Designer-built report; every band and control below is created and placed by
    /// InitializeComponent before the constructor fills in company data.
    /// </summary>
    public class FatoraReportA4Ganeral : DevExpress.XtraReports.UI.XtraReport
    {
        private IContainer components;
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;
        private ReportHeaderBand ReportHeader;
        private XRLabel xrLabel7;
        private ReportFooterBand ReportFooter;
        private DevExpress.XtraReports.UI.XRLabel LblJournalEntryCode;
        private DevExpress.XtraReports.UI.XRLabel FhCode;
        private DevExpress.XtraReports.UI.XRLabel FhDate;
        private DevExpress.XtraReports.UI.XRLabel AccName;
        private DevExpress.XtraReports.UI.XRTable xrTable1;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow4;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow6;
        private DevExpress.XtraReports.UI.XRBarCode FhRef;
        private DevExpress.XtraReports.UI.XRPanel xrPanel1;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow3;
        private DevExpress.XtraReports.UI.XRTableCell PayType2;
        private DevExpress.XtraReports.UI.XRLabel PayType;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow5;
        private DevExpress.XtraReports.UI.XRTableCell txtA;
        private DevExpress.XtraReports.UI.XRLabel LblNote;
        private DevExpress.XtraReports.UI.PageHeaderBand PageHeader;
        private DevExpress.XtraReports.UI.XRLabel xrLabel3;
        private DevExpress.XtraReports.UI.XRTable xrTable2;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow2;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell10;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell4;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell9;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell5;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell8;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell1;
        public DevExpress.XtraReports.UI.XRTable TbDetails;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow1;
        private DevExpress.XtraReports.UI.XRTableCell FbTotal;
        private DevExpress.XtraReports.UI.XRTableCell FbDis;
        private DevExpress.XtraReports.UI.XRTableCell FbQty;
        private DevExpress.XtraReports.UI.XRTableCell FbPrice;
        private DevExpress.XtraReports.UI.XRTableCell FbItem;
        private DevExpress.XtraReports.UI.XRTableCell No;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell17;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell18;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell19;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell20;
        private DevExpress.XtraReports.UI.XRLabel UserName;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        private DevExpress.XtraReports.UI.XRLabel ComActivite;
        private DevExpress.XtraReports.UI.XRLabel LblComName;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.XRLabel NameReciptNo;
        private DevExpress.XtraReports.UI.XRLabel ReciptNo;        
        private XRTableRow xrTableRow7;
        private XRTableCell xrTableCell6;
        private XRTableCell xrTableCell7;
        private XRTableRow xrTableRowWithholding;
        private XRTableCell FhWithholding;
        private XRTableCell LblWithholding;
        private XRTableCell xrTableCellWithholdingPad;
        private XRTableRow xrTableRow9;
        private XRTableCell xrTableCell15;
        private XRTableCell xrTableCell16;
        private XRTableRow xrTableRow8;
        private XRTableCell xrTableCell12;
        private XRTableCell PayType_;
        private XRLine xrLine1;

        private readonly CompanyInfo xInFo = new CompanyInfo();
        private XRTableCell txtAmountTotalWord;
        private XRTableCell FhTotal;
        private XRTableCell FhDis;
        private XRTableCell FhExpensec;
        private XRTableCell FhTax;
        private XRTableCell FhAddition;
        private XRTableRow xrTableRow10;
        private XRTableCell FhSafy;
        private XRTableCell xrTableCell3;
        private XRTableCell xrTableCell11;
        private XRTableCell FhDaf;
        private XRTableCell FhMotabaqy;
        private XRTableRow xrTableRow11;
        private XRTableCell txtAmountMotabaqyWord;
        private XRTableCell FhPrevBalance;
        private XRTableCell NamePrevBalance;

        /// <summary>
        /// Builds the layout first, so every control field exists before it is given text.
        /// </summary>
        public FatoraReportA4Ganeral()
        {
            InitializeComponent();
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
            // Company info from app identity/cache.
            LblComName.Text = AppSettings2.Default.ComName;
            ComActivite.Text = AppSettings2.Default.ComActivity;
            LblAddress.Text = AppSettings2.Default.ComAddress;
            UserName.Text = AppSettings2.Default.GetText("invoices.user_prefix") + AppSettings2.Default.CurrUserFullName;
            // A null, empty or whitespace phone setting prints as an empty label rather than as
            // the raw value.
            LblPhone.Text = string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone) ? string.Empty : AppSettings2.Default.ComPhone;
            // a7awlt a5li al5alya t7arak msa7tha 3ala hsab al7tawa.
            ReportFooter.CanShrink = true;
            // Shrinking cells let an empty, hidden previous-balance pair take up no height,
            // together with the shrinking footer band.
            FhPrevBalance.CanShrink = true;
            NamePrevBalance.CanShrink = true;
            // Starts hidden; only SetPrevBalance turns these two cells on.
            FhPrevBalance.Visible = false;
            FhPrevBalance.Text = string.Empty;
            NamePrevBalance.Visible = false;
            NamePrevBalance.Text = string.Empty;

        }
        /// <summary>
        /// Called at the end of LoadInvoiceData, so the detail cells read these column names from
        /// the DataTable passed there; a missing column leaves its cell without data.
        /// </summary>
        public void DataBainding()
        {
            // Only the row-number cell gets a page-level running summary, so numbering restarts on
            // each printed page.
            SetBinding(No, "Iteration", true);
            SetBinding(FbItem, "ClassificationName", false);
            SetBinding(FbQty, "fbQty", false);
            SetBinding(FbPrice, "fbPrice", false);
            SetBinding(FbDis, "fbDis", false);
            SetBinding(FbTotal, "fbTotal", false);
        }

        /// <summary>
        /// Replaces any earlier bindings on the control with one expression binding to fieldName,
        /// using event and property names supplied by UiStrings; calling it again does not stack
        /// bindings.
        /// </summary>
        private static void SetBinding(XRControl control, string fieldName, bool showSum = false)
        {
            // A null control is skipped, so a cell removed from the layout does not throw here.
            if (control == null) return;

            control.ExpressionBindings.Clear();
            control.ExpressionBindings.Add(
                new ExpressionBinding(UiStrings.BindingEventName(),
                                      UiStrings.BindingPropertyName(),
                                      fieldName));

            if (showSum)
            {
                // XRTableCell derives from XRLabel, so table cells such as No pass this check and
                // receive the summary.
                if (control is XRLabel label)
                {
                    label.Summary = new XRSummary { Running = SummaryRunning.Page };
                    label.TextAlignment = TextAlignment.MiddleCenter;
                    label.CanGrow = false;
                }
            }
        }
        /// <summary>
        /// Shows the previous-balance pair only when the setting is on and the amount is not near
        /// zero; otherwise it hides and clears both cells.
        /// </summary>
        public void SetPrevBalance(decimal prevBalance, string currencyName = null)
        {
            // Example: 0.00005 is treated as zero and hidden, while -12.5 is shown, because the
            // test uses the absolute value.
            bool shouldShow = AppSettings2.Default.ShowPrevBalanceInInvoice &&
                              Math.Abs(prevBalance) > 0.0001m;

            if (shouldShow)
            {
                FhPrevBalance.Visible = true;
                NamePrevBalance.Visible = true;
                // Without a currency name the amount goes through the base-amount formatter; with
                // one, it is formatted with that name as its label.
                FhPrevBalance.Text = string.IsNullOrWhiteSpace(currencyName)
                    ? ReportHelpers.FormatBaseAmount(prevBalance)
                    : ReportHelpers.FormatAmountWithLabelAndNote(prevBalance, currencyName, null);
                NamePrevBalance.Text = AppSettings2.Default.GetText("invoices.prev_balance");
            }
            else
            {
                FhPrevBalance.Visible = false;
                NamePrevBalance.Visible = false;
                FhPrevBalance.Text = string.Empty;
                NamePrevBalance.Text = string.Empty;
            }
        }
        /// <summary>
        /// Fills the whole report for one invoice; the optional arguments default to null, and most
        /// of them change only what text appears.
        /// </summary>
        public void LoadInvoiceData(DataTable invoiceItems, DateTime fhDate, string fhCode,
                          string reciptNo,
                          string accName, string accPhone, string accaddrees,
                          string fhNote, string fhPayType, string fhType,
                         decimal fhTotal, decimal fhDaf, decimal fhMotabaqy, decimal fhNet,
                         decimal fhDis, decimal fhEdafy, decimal fhTax, long fhRef, string CurrName, string ZabonName,
                         decimal fhTotalQty, string NumberWord,
                         string baseCurrencyName = null,
                         decimal? exchangeRate = null,
                         decimal? fhNetBase = null,
                         decimal? fhRemainingBase = null,
                         decimal? fhExpenses = null,
                         int? expensesBearerId = null,
                    string documentCurrencySymbol = null,
                    string journalEntryCode = null,
                    string costCenterName = null,
                    decimal? fhWithholding = null,
                    decimal? withholdingPercent = null)
        {
            // The DataTable is both the detail row source and the carrier of extended properties
            // read below for expenses and the expenses bearer.
            base.DataSource = invoiceItems;

            string localCurrencyName = ReportHelpers.ChooseCurrencyName(CurrName, baseCurrencyName, exchangeRate);
            string baseCurrencySymbol = ReportHelpers.TrimOrFallback(baseCurrencyName);
            string displaySymbol = ReportHelpers.ResolveCurrencySymbol(localCurrencyName, documentCurrencySymbol);
            string zabn = ReportHelpers.TrimOrDefault(accName, ZabonName);

            // An explicit fhExpenses wins; otherwise the first listed key present in the table's
            // ExtendedProperties is used, and if none is present the value is 0.
            decimal expensesValue = fhExpenses ?? GetExtendedDecimal(invoiceItems, AppSettings2.InvoiceFieldKeys.FhExpenses, AppSettings2.InvoiceFieldKeys.Fhexpenses, AppSettings2.InvoiceFieldKeys.Expenses, AppSettings2.InvoiceFieldKeys.ExpensesValue);
            // With no argument and no matching property the id is 0, which GetExpensesBearerText
            // prints as the customer text.
            int expenseOwner = expensesBearerId ?? GetExtendedInt(invoiceItems, AppSettings2.InvoiceFieldKeys.ExpensesBearerId);
            // User-typed words take priority over words built from fhNet; see GetTotalInWords.
            string totalInWords = GetTotalInWords(NumberWord, fhNet, localCurrencyName);
            string motabaqyBalance = GetPrevBalanceText(fhMotabaqy, localCurrencyName);
            // In .NET custom formats "/" is the culture's date separator, so the printed separator
            // follows the current culture.
            FhDate.Text = fhDate.ToString("yyyy/MM/dd");
            FhCode.Text = fhCode ?? string.Empty;
            // A reference of zero or less leaves the barcode text empty instead of encoding "0".
            FhRef.Text = fhRef <= 0 ? string.Empty : fhRef.ToString();
            // Named lookup; if no control has this name nothing is written.
            SetValue("LblJournalEntryCode", ReportHelpers.FormatNumberWithCode(fhRef, journalEntryCode, costCenterName));
            // A blank receipt number clears both the value and its caption so no lone caption
            // prints.
            if (string.IsNullOrWhiteSpace(reciptNo))
            {
                ReciptNo.Text = string.Empty;
                NameReciptNo.Text = string.Empty;
            }
            else
            {
                ReciptNo.Text = reciptNo.Trim();
                NameReciptNo.Text = AppSettings2.Default.GetText("invoices.receipt_no");
            }

            PayType.Text = AppSettings2.Default.GetText("invoices.payment_method_prefix") + ReportHelpers.ComposePaymentDescription(fhType, fhPayType, localCurrencyName);
            AccName.Text = ReportHelpers.JoinLabeledParts(zabn, accPhone,accaddrees);
            FhTotal.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTotal, localCurrencyName, displaySymbol);
            FhDis.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDis, localCurrencyName, displaySymbol);
            FhExpensec.Text = ReportHelpers.FormatAmountWithLabelAndNote(expensesValue, localCurrencyName, displaySymbol);
            FhTax.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTax, localCurrencyName, displaySymbol);
            FhAddition.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, localCurrencyName, displaySymbol);
            FhDaf.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, localCurrencyName, displaySymbol);
            FhMotabaqy.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhMotabaqy, localCurrencyName, displaySymbol);
            xrTableCell19.Text = GetExpensesBearerText(expenseOwner);
            // A negative balance selects the paid caption; zero or positive selects the remaining
            // caption.
            xrTableCell20.Text = fhMotabaqy < 0m
                ? AppSettings2.Default.GetText("invoices.balance_paid")
                : AppSettings2.Default.GetText("invoices.balance_remaining");
            txtAmountTotalWord.Text = totalInWords;
            // This text stays invisible unless SetPrevBalance shows the cell, and SetPrevBalance
            // overwrites it when it shows or hides the pair.
            FhPrevBalance.Text = motabaqyBalance;

            FhSafy.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhNet, localCurrencyName, displaySymbol);
            // Empty when the local and base currency names match or either is blank.
            txtAmountMotabaqyWord.Text = GetCurrencyReferenceText(localCurrencyName, baseCurrencySymbol, exchangeRate);
            xrTableCell7.Text = string.Empty;
            PayType_.Text = ReportHelpers.BuildPaymentMethodLine(fhType, fhPayType, AppSettings2.Default.GetText("invoices.payment_method_prefix"));
            // These SetValue calls find controls by their Name property; keys matching no control
            // in this layout change nothing, and matching ones get the same text as the direct
            // assignments above.
            SetValue("FhSafy", ReportHelpers.FormatAmountWithLabelAndNote(fhNet, localCurrencyName, displaySymbol));
            SetValue(AppSettings2.InvoiceFieldKeys.LabelAddition, ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, localCurrencyName, displaySymbol));
            SetValue("FhTax", ReportHelpers.FormatAmountWithLabelAndNote(fhTax, localCurrencyName, displaySymbol));
            SetValue("FhDaf", ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, localCurrencyName, displaySymbol));
            SetValue(AppSettings2.InvoiceFieldKeys.LabelExpenses, ReportHelpers.FormatAmountWithLabelAndNote(expensesValue, localCurrencyName, displaySymbol));
            SetValue(AppSettings2.InvoiceFieldKeys.LabelExpensec, ReportHelpers.FormatAmountWithLabelAndNote(expensesValue, localCurrencyName, displaySymbol));
            SetValue("FhAddition", ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, localCurrencyName, displaySymbol));
            SetValue(AppSettings2.InvoiceFieldKeys.LabelNote, "نوع الفاتورة");
            // A missing withholding amount is formatted and passed on as 0.
            decimal withholdingValue = fhWithholding ?? 0m;
            SetValue("FhWithholding", ReportHelpers.FormatAmountWithLabelAndNote(withholdingValue, localCurrencyName, displaySymbol));
            SetValue("LblWithholding", ReportHelpers.AppendFormattedAmount(AppSettings2.Default.GetText("invoices.withholding_amount"), withholdingPercent));
            // The helper receives the withholding amount and the name of the row that holds it,
            // and sets that row's visibility from the amount.
            ReportHelpers.SetControlsVisible(this, withholdingValue, new[] { "xrTableRowWithholding" });
            SetValue(AppSettings2.InvoiceFieldKeys.LabelTotalQty, ReportHelpers.FormatAmountInvariant(fhTotalQty));
            SetValue(AppSettings2.InvoiceFieldKeys.LabelNumberInword, totalInWords);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelTotalInWords, totalInWords);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelMotabaqy, motabaqyBalance);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelZabonName, ZabonName ?? string.Empty);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelAccPhone, accPhone ?? string.Empty);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelAccAddrees, accaddrees ?? string.Empty);
            // Card or transfer payments leave the pay-type label empty; other types print
            // fhPayType, with null printed as empty.
            SetValue(AppSettings2.InvoiceFieldKeys.LabelFhPayType, ReportHelpers.IsCardOrTransfer(fhType, fhPayType) ? string.Empty : (fhPayType ?? string.Empty));
            SetValue(AppSettings2.InvoiceFieldKeys.LabelFhType, fhType ?? string.Empty);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelFhNote, fhNote ?? string.Empty);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelAccName, zabn);
            // The note label is hidden, not just emptied, when there is no note text.
            if (string.IsNullOrWhiteSpace(fhNote))
            {
                LblNote.Text = string.Empty;
                LblNote.Visible = false;
            }
            else
            {
                LblNote.Text = AppSettings2.Default.GetText("invoices.note_prefix") + fhNote;
                LblNote.Visible = true;
            }

            // Base-currency figures appear only when both base amounts are given and the local
            // currency name differs from the base symbol, compared case-insensitively; otherwise
            // all three labels are emptied.
            bool showBase = fhNetBase.HasValue && fhRemainingBase.HasValue &&
                            !string.Equals(localCurrencyName, baseCurrencySymbol, StringComparison.OrdinalIgnoreCase);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelExchangeRate, showBase && exchangeRate.HasValue ? ReportHelpers.FormatAmountNumeric(exchangeRate.Value) : string.Empty);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelNetTotalBase, showBase ? ReportHelpers.FormatAmountWithLabelAndNote(fhNetBase.Value, baseCurrencySymbol, null) : string.Empty);
            SetValue(AppSettings2.InvoiceFieldKeys.LabelRemainingBase, showBase ? ReportHelpers.FormatAmountWithLabelAndNote(fhRemainingBase.Value, baseCurrencySymbol, null) : string.Empty);
            // Bound last, after DataSource is set, so the detail cells refer to the table given in
            // this call.
            DataBainding();
        }

        /// <summary>
        /// Maps the bearer id to text: 1 gives supplier, 2 gives item, and any other value,
        /// including 0 and negatives, gives customer.
        /// </summary>
        private static string GetExpensesBearerText(int ownerId)
        {
            if (ownerId == 1)
                return AppSettings2.Default.GetText("invoices.expenses.supplier");
            if (ownerId == 2)
                return AppSettings2.Default.GetText("invoices.expenses.item");

            return AppSettings2.Default.GetText("invoices.expenses.customer");
        }

        /// <summary>
        /// Example: user words "PREFIX: five hundred" are normalized to "five hundred" and printed
        /// after the total prefix; blank user words fall back to ReportHelpers building words from
        /// the amount and currency.
        /// </summary>
        private static string GetTotalInWords(string numberWord, decimal amount, string currencyName)
        {
            string userWords = NormalizeUserWordsText(numberWord);
            if (!string.IsNullOrWhiteSpace(userWords))
                return AppSettings2.Default.GetText("invoices.total_in_words_prefix") + userWords;

            return ReportHelpers.AppendCurrencyAmount(AppSettings2.Default.GetText("invoices.total_in_words_prefix"), amount, currencyName);
        }

        /// <summary>
        /// Chooses the prefix from the sign first, then prints either the zero text or the absolute
        /// amount.
        /// </summary>
        private static string GetPrevBalanceText(decimal amount, string currencyName)
        {
            string prefix = amount < 0 ? AppSettings2.Default.GetText("invoices.advance_balance_prefix") : AppSettings2.Default.GetText("invoices.remaining_balance_prefix");
            // Example: -0.00005 keeps the advance prefix but prints the zero text; -50 prints the
            // advance prefix with 50.
            if (Math.Abs(amount) <= 0.0001m)
                return prefix + AppSettings2.Default.GetText("invoices.balance_zero");

            return ReportHelpers.AppendCurrencyAmount(prefix, Math.Abs(amount), currencyName);
        }

        /// <summary>
        /// Trims the user text and removes the first known prefix it starts with, ignoring case, so
        /// a prefix is not printed twice.
        /// </summary>
        private static string NormalizeUserWordsText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string text = value.Trim();
            // Prefixes are checked in this order, and only the first match is removed.
            string[] wordPrefixes =
            {
                AppSettings2.Default.GetText("invoices.user_words_prefixes.total_in_words_prefix"),
                AppSettings2.Default.GetText("invoices.user_words_prefixes.total_in_words"),
                AppSettings2.Default.GetText("invoices.user_words_prefixes.amount_word_prefix"),
                AppSettings2.Default.GetText("invoices.user_words_prefixes.amount_words"),
                AppSettings2.Default.GetText("invoices.user_words_prefixes.amount_in_words"),
                AppSettings2.Default.GetText("invoices.total_in_words_prefix"),
                AppSettings2.Default.GetText("invoices.remaining_balance_prefix"),
                AppSettings2.Default.GetText("invoices.advance_balance_prefix"),
                AppSettings2.Default.GetText("invoices.user_words_prefixes.balance")
            };

            foreach (string prefix in wordPrefixes)
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length).Trim();
                    // After a matching prefix, one leading character is dropped if the rest starts
                    // with the colon suffix; either way the loop stops.
                    if (!text.StartsWith(UiStrings.ColonSuffix()))
                        break;
                    text = text.Substring(1).Trim();
                    break;
                }
            }

            return text;
        }
        /// <summary>
        /// Builds a note naming the base currency, adding the rate only when it is known and
        /// positive.
        /// </summary>
        private static string GetCurrencyReferenceText(string localCurrencyName, string baseCurrencyName, decimal? exchangeRate)
        {
            // Example: local "USD" and base "usd" count as the same, so no note is produced.
            if (string.IsNullOrWhiteSpace(localCurrencyName) ||
                string.IsNullOrWhiteSpace(baseCurrencyName) ||
                string.Equals(localCurrencyName, baseCurrencyName, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string text = AppSettings2.Default.GetText("invoices.currency_reference_prefix") + baseCurrencyName;
            if (exchangeRate.HasValue && exchangeRate.Value > 0)
                text += AppSettings2.Default.GetText("invoices.currency_rate_prefix") + ReportHelpers.FormatAmountNumeric(exchangeRate.Value);

            return text;
        }

        /// <summary>
        /// Returns the value of the first non-blank key present in the table's ExtendedProperties,
        /// converted by ReportHelpers; a null table, null keys or no match returns 0.
        /// </summary>
        private static decimal GetExtendedDecimal(DataTable table, params string[] keys)
        {
            if (table == null || keys == null) return 0m;
            foreach (string key in keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (table.ExtendedProperties.ContainsKey(key))
                    return ReportHelpers.ConvertToDecimal(table.ExtendedProperties[key]);
            }
            return 0m;
        }

        /// <summary>
        /// Reads an integer property leniently: null or DBNull gives the default, a bool gives 1 or
        /// 0, and text is parsed with the invariant culture.
        /// </summary>
        private static int GetExtendedInt(DataTable table, string key, int defaultValue = 0)
        {
            if (table == null || string.IsNullOrWhiteSpace(key) || !table.ExtendedProperties.ContainsKey(key))
                return defaultValue;

            object raw = table.ExtendedProperties[key];
            if (raw == null || raw == DBNull.Value) return defaultValue;
            if (raw is bool b) return b ? 1 : 0;

            string text = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
            // Example: "2" parses directly to 2.
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int iv))
                return iv;

            // Example: "2.5" fails integer parsing, parses as a decimal and rounds away from zero
            // to 3; "-2.5" becomes -3.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal dv))
                return (int)Math.Round(dv, MidpointRounding.AwayFromZero);

            return defaultValue;
        }

        /// <summary>
        /// The recursive search (true) also finds controls nested in bands, panels and tables; null
        /// text is written as empty, and an unknown name is ignored.
        /// </summary>
        private void SetValue(string controlName, string text)
        {
            XRControl ctrl = FindControl(controlName, true);
            if (ctrl != null)
                ctrl.Text = text ?? string.Empty;
        }
        /// <summary>
        /// Designer dispose pattern: owned components are released only on an explicit dispose,
        /// then the base report cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: A4 page of 827 by 1169 hundredths of an inch, with top and bottom
        /// margins equal to the heights of the margin bands; the detail and page-header tables use
        /// matching column weights so headers line up with item cells.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraPrinting.BarCode.Code128Generator barCode128Generator1 = new DevExpress.XtraPrinting.BarCode.Code128Generator();
            DevExpress.XtraReports.UI.XRSummary rowIndexSummary1 = new DevExpress.XtraReports.UI.XRSummary();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.xrLabel3 = new DevExpress.XtraReports.UI.XRLabel();
            this.UserName = new DevExpress.XtraReports.UI.XRLabel();
            this.LblNote = new DevExpress.XtraReports.UI.XRLabel();
            this.FhRef = new DevExpress.XtraReports.UI.XRBarCode();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.TbDetails = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FbTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbDis = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.No = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.ComActivite = new DevExpress.XtraReports.UI.XRLabel();
            this.LblComName = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.PayType = new DevExpress.XtraReports.UI.XRLabel();
            this.AccName = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPanel1 = new DevExpress.XtraReports.UI.XRPanel();
            this.NameReciptNo = new DevExpress.XtraReports.UI.XRLabel();
            this.ReciptNo = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel7 = new DevExpress.XtraReports.UI.XRLabel();
            this.FhCode = new DevExpress.XtraReports.UI.XRLabel();
            this.FhDate = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.LblJournalEntryCode = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLine1 = new DevExpress.XtraReports.UI.XRLine();
            this.xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell17 = new DevExpress.XtraReports.UI.XRTableCell();
            this.txtAmountTotalWord = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow5 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhDis = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell18 = new DevExpress.XtraReports.UI.XRTableCell();
            this.txtA = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow6 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhExpensec = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell19 = new DevExpress.XtraReports.UI.XRTableCell();
            this.PayType2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow7 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhTax = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell6 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell7 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRowWithholding = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhWithholding = new DevExpress.XtraReports.UI.XRTableCell();
            this.LblWithholding = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCellWithholdingPad = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow9 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhAddition = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell15 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell16 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow10 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhSafy = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell11 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow8 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhDaf = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell12 = new DevExpress.XtraReports.UI.XRTableCell();
            this.PayType_ = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhMotabaqy = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell20 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhPrevBalance = new DevExpress.XtraReports.UI.XRTableCell();
            this.NamePrevBalance = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow11 = new DevExpress.XtraReports.UI.XRTableRow();
            this.txtAmountMotabaqyWord = new DevExpress.XtraReports.UI.XRTableCell();
            this.PageHeader = new DevExpress.XtraReports.UI.PageHeaderBand();
            this.xrTable2 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableCell10 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell9 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell5 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell8 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell1 = new DevExpress.XtraReports.UI.XRTableCell();
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.HeightF = 9.375F;
            this.TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel3,
            this.UserName,
            this.LblNote,
            this.FhRef});
            this.BottomMargin.HeightF = 101.7654F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // xrLabel3
            // 
            this.xrLabel3.BackColor = System.Drawing.Color.Empty;
            this.xrLabel3.Font = new DevExpress.Drawing.DXFont("Times New Roman", 10F);
            this.xrLabel3.ForeColor = System.Drawing.Color.DimGray;
            this.xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(19.32566F, 42.53101F);
            this.xrLabel3.Multiline = true;
            this.xrLabel3.Name = "xrLabel3";
            this.xrLabel3.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 2, 0, 0, 100F);            
            this.xrLabel3.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel3.SizeF = new System.Drawing.SizeF(195.9901F, 26.125F);
            this.xrLabel3.StylePriority.UseBackColor = false;
            this.xrLabel3.StylePriority.UseFont = false;
            this.xrLabel3.StylePriority.UseForeColor = false;
            this.xrLabel3.StylePriority.UsePadding = false;
            this.xrLabel3.StylePriority.UseTextAlignment = false;
            this.xrLabel3.Text = "بواسطة : Melrolia Code";
            this.xrLabel3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // UserName
            // 
            this.UserName.BackColor = System.Drawing.Color.Empty;
            this.UserName.Font = new DevExpress.Drawing.DXFont("Times New Roman", 10F);
            this.UserName.ForeColor = System.Drawing.Color.DimGray;
            this.UserName.LocationFloat = new DevExpress.Utils.PointFloat(556.5191F, 42.53101F);
            this.UserName.Multiline = true;
            this.UserName.Name = "UserName";
            this.UserName.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.UserName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.UserName.SizeF = new System.Drawing.SizeF(200.1341F, 26.125F);
            this.UserName.StylePriority.UseBackColor = false;
            this.UserName.StylePriority.UseFont = false;
            this.UserName.StylePriority.UseForeColor = false;
            this.UserName.StylePriority.UsePadding = false;
            this.UserName.StylePriority.UseTextAlignment = false;
            this.UserName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblNote
            // 
            this.LblNote.AutoWidth = true;
            this.LblNote.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblNote.ForeColor = System.Drawing.Color.Chocolate;
            this.LblNote.LocationFloat = new DevExpress.Utils.PointFloat(19.32567F, 0F);
            this.LblNote.Multiline = true;
            this.LblNote.Name = "LblNote";
            this.LblNote.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.LblNote.SizeF = new System.Drawing.SizeF(737.3275F, 30.53104F);
            this.LblNote.StylePriority.UseFont = false;
            this.LblNote.StylePriority.UseForeColor = false;
            this.LblNote.StylePriority.UsePadding = false;
            this.LblNote.StylePriority.UseTextAlignment = false;
            this.LblNote.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // FhRef
            //            
            this.FhRef.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F);
            this.FhRef.ForeColor = System.Drawing.Color.Black;
            this.FhRef.LocationFloat = new DevExpress.Utils.PointFloat(240.5F, 42.53101F);
            this.FhRef.Module = 1.023622F;
            this.FhRef.Name = "FhRef";
            this.FhRef.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.FhRef.SizeF = new System.Drawing.SizeF(300F, 44.52307F);
            this.FhRef.StylePriority.UseFont = false;
            this.FhRef.StylePriority.UseForeColor = false;
            this.FhRef.Symbology = barCode128Generator1;
            this.FhRef.Text = "213456";
            this.FhRef.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // Detail  
            // 
            this.Detail.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.TbDetails});
            this.Detail.HeightF = 34.375F;
            this.Detail.Name = "Detail";
            this.Detail.StylePriority.UseBorders = false;
            // 
            // TbDetails
            // 
            this.TbDetails.BorderColor = System.Drawing.Color.DarkGray;
            this.TbDetails.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TbDetails.Font = new DevExpress.Drawing.DXFont("Times New Roman", 10F);
            this.TbDetails.ForeColor = System.Drawing.Color.Black;
            this.TbDetails.LocationFloat = new DevExpress.Utils.PointFloat(19.32566F, 0F);
            this.TbDetails.Name = "TbDetails";
            this.TbDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 0, 0, 100F);
            this.TbDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow1});
            this.TbDetails.SizeF = new System.Drawing.SizeF(738.3693F, 34.375F);
            this.TbDetails.StylePriority.UseBorderColor = false;
            this.TbDetails.StylePriority.UseBorders = false;
            this.TbDetails.StylePriority.UseFont = false;
            this.TbDetails.StylePriority.UseForeColor = false;
            this.TbDetails.StylePriority.UsePadding = false;
            this.TbDetails.StylePriority.UseTextAlignment = false;
            this.TbDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrTableRow1
            // 
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FbTotal,
            this.FbDis,
            this.FbQty,
            this.FbPrice,
            this.FbItem,
            this.No});
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;
            // 
            // FbTotal
            // 
            this.FbTotal.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.FbTotal.Multiline = true;
            this.FbTotal.Name = "FbTotal";
            this.FbTotal.StylePriority.UseFont = false;
            this.FbTotal.StylePriority.UseTextAlignment = false;
            this.FbTotal.Text = "FbTotal";
            this.FbTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbTotal.Weight = 1.1283798756430088D;
            // 
            // FbDis
            // 
            this.FbDis.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.FbDis.Multiline = true;
            this.FbDis.Name = "FbDis";
            this.FbDis.StylePriority.UseFont = false;
            this.FbDis.StylePriority.UseTextAlignment = false;
            this.FbDis.Text = "FbDis";
            this.FbDis.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbDis.Weight = 0.8279636630331297D;
            // 
            // FbQty
            // 
            this.FbQty.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.FbQty.Multiline = true;
            this.FbQty.Name = "FbQty";
            this.FbQty.StylePriority.UseFont = false;
            this.FbQty.StylePriority.UseTextAlignment = false;
            this.FbQty.Text = "FbQty";
            this.FbQty.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbQty.Weight = 0.6509475705005637D;
            // 
            // FbPrice
            // 
            this.FbPrice.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.FbPrice.Multiline = true;
            this.FbPrice.Name = "FbPrice";
            this.FbPrice.StylePriority.UseFont = false;
            this.FbPrice.StylePriority.UseTextAlignment = false;
            this.FbPrice.Text = "FbPrice";
            this.FbPrice.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbPrice.Weight = 0.8301784620881947D;
            // 
            // FbItem
            // 
            this.FbItem.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.FbItem.Multiline = true;
            this.FbItem.Name = "FbItem";
            this.FbItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 15, 0, 0, 100F);
            this.FbItem.StylePriority.UseFont = false;
            this.FbItem.StylePriority.UsePadding = false;
            this.FbItem.StylePriority.UseTextAlignment = false;
            this.FbItem.Text = "FbItem";
            this.FbItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbItem.Weight = 3.107589568688133D;
            // 
            // No
            //           
            this.No.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.No.Multiline = true;
            this.No.Name = "No";
            this.No.StylePriority.UseFont = false;
            this.No.StylePriority.UseTextAlignment = false;
            rowIndexSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Page;
            this.No.Summary = rowIndexSummary1;
            this.No.Text = "No";
            this.No.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.No.Weight = 0.45494132401162557D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Solid;
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.PicLogo,
            this.ComActivite,
            this.LblComName,
            this.LblPhone,
            this.LblAddress,
            this.PayType,
            this.AccName,
            this.xrPanel1});
            this.ReportHeader.HeightF = 284.3291F;
            this.ReportHeader.Name = "ReportHeader";
            this.ReportHeader.StylePriority.UseBorderDashStyle = false;
            // 
            // PicLogo
            // 
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(19.32567F, 10.00001F);
            this.PicLogo.Name = "PicLogo";
            this.PicLogo.SizeF = new System.Drawing.SizeF(179.3234F, 118.84F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // ComActivite
            // 
            this.ComActivite.AutoWidth = false;
            this.ComActivite.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.ComActivite.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.ComActivite.LocationFloat = new DevExpress.Utils.PointFloat(211.0989F, 100.63F);
            this.ComActivite.Multiline = true;
            this.ComActivite.Name = "ComActivite";
            this.ComActivite.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.ComActivite.SizeF = new System.Drawing.SizeF(546.5961F, 28.21001F);
            this.ComActivite.StylePriority.UseFont = false;
            this.ComActivite.StylePriority.UseForeColor = false;
            this.ComActivite.StylePriority.UsePadding = false;
            this.ComActivite.StylePriority.UseTextAlignment = false;
            this.ComActivite.Text = "XComActivite";
            this.ComActivite.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblComName
            // 
            this.LblComName.Font = new DevExpress.Drawing.DXFont("Arial", 16F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblComName.ForeColor = System.Drawing.Color.Black;
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(210.0583F, 10.00001F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = "LblComName";
            this.LblComName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblComName.SizeF = new System.Drawing.SizeF(546.5947F, 28.21F);
            this.LblComName.StylePriority.UseFont = false;
            this.LblComName.StylePriority.UseForeColor = false;
            this.LblComName.StylePriority.UsePadding = false;
            this.LblComName.StylePriority.UseTextAlignment = false;
            this.LblComName.Text = "Xor101reCompName";
            this.LblComName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblPhone
            // 
            this.LblPhone.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblPhone.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(211.0989F, 70.42F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = "LblPhone";
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblPhone.SizeF = new System.Drawing.SizeF(547.6364F, 28.21001F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UseForeColor = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = "000 000000";
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblAddress
            // 
            this.LblAddress.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblAddress.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(211.0989F, 40.21001F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = "LblAddress";
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblAddress.SizeF = new System.Drawing.SizeF(546.5961F, 28.20999F);
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UseForeColor = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = "XLblAddress";
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // PayType
            // 
            this.PayType.AutoWidth = true;
            this.PayType.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.PayType.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.PayType.LocationFloat = new DevExpress.Utils.PointFloat(395.6604F, 149.2083F);
            this.PayType.Multiline = true;
            this.PayType.Name = "PayType";
            this.PayType.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.PayType.SizeF = new System.Drawing.SizeF(362.0345F, 37.58333F);
            this.PayType.StylePriority.UseFont = false;
            this.PayType.StylePriority.UseForeColor = false;
            this.PayType.StylePriority.UsePadding = false;
            this.PayType.StylePriority.UseTextAlignment = false;
            this.PayType.Text = "payType";
            this.PayType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // AccName
            // 
            this.AccName.AutoWidth = true;
            this.AccName.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.AccName.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.AccName.LocationFloat = new DevExpress.Utils.PointFloat(19.32567F, 149.2083F);
            this.AccName.Multiline = true;
            this.AccName.Name = "AccName";
            this.AccName.Padding = new DevExpress.XtraPrinting.PaddingInfo(18, 2, 0, 0, 100F);
            this.AccName.SizeF = new System.Drawing.SizeF(376.3347F, 37.58333F);
            this.AccName.StylePriority.UseFont = false;
            this.AccName.StylePriority.UseForeColor = false;
            this.AccName.StylePriority.UsePadding = false;
            this.AccName.StylePriority.UseTextAlignment = false;
            this.AccName.Text = "xrLabel2name";
            this.AccName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrPanel1
            // 
            this.xrPanel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(242)))));
            this.xrPanel1.BorderColor = System.Drawing.Color.DarkGray;
            this.xrPanel1.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrPanel1.BorderWidth = 2F;
            this.xrPanel1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.NameReciptNo,
            this.ReciptNo,
            this.xrLabel7,
            this.FhCode,
            this.FhDate,
            this.xrLabel4});
            this.xrPanel1.LocationFloat = new DevExpress.Utils.PointFloat(19.32567F, 195.3904F);
            this.xrPanel1.Name = "xrPanel1";
            this.xrPanel1.SizeF = new System.Drawing.SizeF(738.3692F, 80.78703F);
            this.xrPanel1.StylePriority.UseBackColor = false;
            this.xrPanel1.StylePriority.UseBorderColor = false;
            this.xrPanel1.StylePriority.UseBorders = false;
            this.xrPanel1.StylePriority.UseBorderWidth = false;
            // 
            // NameReciptNo
            // 
            this.NameReciptNo.BackColor = System.Drawing.Color.Transparent;
            this.NameReciptNo.BorderColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.NameReciptNo.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.NameReciptNo.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.NameReciptNo.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.NameReciptNo.LocationFloat = new DevExpress.Utils.PointFloat(315.3672F, 4.000015F);
            this.NameReciptNo.Multiline = true;
            this.NameReciptNo.Name = "NameReciptNo";
            this.NameReciptNo.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.NameReciptNo.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.NameReciptNo.SizeF = new System.Drawing.SizeF(191.1759F, 37.74974F);
            this.NameReciptNo.StylePriority.UseBackColor = false;
            this.NameReciptNo.StylePriority.UseBorderColor = false;
            this.NameReciptNo.StylePriority.UseBorders = false;
            this.NameReciptNo.StylePriority.UseFont = false;
            this.NameReciptNo.StylePriority.UseForeColor = false;
            this.NameReciptNo.StylePriority.UsePadding = false;
            this.NameReciptNo.StylePriority.UseTextAlignment = false;
            this.NameReciptNo.Text = "NameReciptNo";
            this.NameReciptNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // ReciptNo
            // 
            this.ReciptNo.BorderColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.ReciptNo.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.ReciptNo.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F);
            this.ReciptNo.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.ReciptNo.LocationFloat = new DevExpress.Utils.PointFloat(315.3672F, 41.74974F);
            this.ReciptNo.Multiline = true;
            this.ReciptNo.Name = "ReciptNo";
            this.ReciptNo.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.ReciptNo.SizeF = new System.Drawing.SizeF(191.1759F, 27.03702F);
            this.ReciptNo.StylePriority.UseBorderColor = false;
            this.ReciptNo.StylePriority.UseBorders = false;
            this.ReciptNo.StylePriority.UseFont = false;
            this.ReciptNo.StylePriority.UseForeColor = false;
            this.ReciptNo.StylePriority.UsePadding = false;
            this.ReciptNo.StylePriority.UseTextAlignment = false;
            this.ReciptNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel7
            // 
            this.xrLabel7.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel7.BorderColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.xrLabel7.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrLabel7.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel7.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.xrLabel7.LocationFloat = new DevExpress.Utils.PointFloat(537.1934F, 4F);
            this.xrLabel7.Multiline = true;
            this.xrLabel7.Name = "xrLabel7";
            this.xrLabel7.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.xrLabel7.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel7.SizeF = new System.Drawing.SizeF(191.1759F, 37.74974F);
            this.xrLabel7.StylePriority.UseBackColor = false;
            this.xrLabel7.StylePriority.UseBorderColor = false;
            this.xrLabel7.StylePriority.UseBorders = false;
            this.xrLabel7.StylePriority.UseFont = false;
            this.xrLabel7.StylePriority.UseForeColor = false;
            this.xrLabel7.StylePriority.UsePadding = false;
            this.xrLabel7.StylePriority.UseTextAlignment = false;
            this.xrLabel7.Text = "رقم المرجع";
            this.xrLabel7.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // FhCode
            //
            this.FhCode.BorderColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.FhCode.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.FhCode.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F);
            this.FhCode.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FhCode.LocationFloat = new DevExpress.Utils.PointFloat(537.1934F, 41.74974F);
            this.FhCode.Multiline = true;
            this.FhCode.Name = "FhCode";
            this.FhCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.FhCode.SizeF = new System.Drawing.SizeF(191.1759F, 27.03702F);
            this.FhCode.StylePriority.UseBorderColor = false;
            this.FhCode.StylePriority.UseBorders = false;
            this.FhCode.StylePriority.UseFont = false;
            this.FhCode.StylePriority.UseForeColor = false;
            this.FhCode.StylePriority.UsePadding = false;
            this.FhCode.StylePriority.UseTextAlignment = false;
            this.FhCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // FhDate
            // 
            this.FhDate.AutoWidth = true;
            this.FhDate.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.FhDate.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F);
            this.FhDate.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FhDate.LocationFloat = new DevExpress.Utils.PointFloat(14.00001F, 41.74974F);
            this.FhDate.Multiline = true;
            this.FhDate.Name = "FhDate";
            this.FhDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.FhDate.SizeF = new System.Drawing.SizeF(274.512F, 27.03702F);
            this.FhDate.StylePriority.UseBorders = false;
            this.FhDate.StylePriority.UseFont = false;
            this.FhDate.StylePriority.UseForeColor = false;
            this.FhDate.StylePriority.UsePadding = false;
            this.FhDate.StylePriority.UseTextAlignment = false;
            this.FhDate.Text = "xrLabel1date";
            this.FhDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhDate.TextFormatString = "yyyy/MM/dd";
            // 
            // xrLabel4
            // 
            this.xrLabel4.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrLabel4.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel4.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(134.8334F, 4F);
            this.xrLabel4.Multiline = true;
            this.xrLabel4.Name = "xrLabel4";
            this.xrLabel4.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel4.SizeF = new System.Drawing.SizeF(153.6786F, 37.74974F);
            this.xrLabel4.StylePriority.UseBorders = false;
            this.xrLabel4.StylePriority.UseFont = false;
            this.xrLabel4.StylePriority.UseForeColor = false;
            this.xrLabel4.StylePriority.UseTextAlignment = false;
            this.xrLabel4.Text = "التاريخ";
            this.xrLabel4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopRight;
            // 
            // ReportFooter
            //       
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblJournalEntryCode,
            this.xrLine1,
            this.xrTable1});
            this.ReportFooter.HeightF = 335.5625F;
            this.ReportFooter.Name = "ReportFooter";
            // 
            // LblJournalEntryCode
            // 
            this.LblJournalEntryCode.Font = new DevExpress.Drawing.DXFont("Arial", 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblJournalEntryCode.ForeColor = System.Drawing.Color.DimGray;
            this.LblJournalEntryCode.LocationFloat = new DevExpress.Utils.PointFloat(19.3256F, 309.5625F);
            this.LblJournalEntryCode.Multiline = true;
            this.LblJournalEntryCode.Name = "LblJournalEntryCode";
            this.LblJournalEntryCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblJournalEntryCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.LblJournalEntryCode.SizeF = new System.Drawing.SizeF(737F, 22F);
            this.LblJournalEntryCode.StylePriority.UseFont = false;
            this.LblJournalEntryCode.StylePriority.UseForeColor = false;
            this.LblJournalEntryCode.StylePriority.UsePadding = false;
            this.LblJournalEntryCode.StylePriority.UseTextAlignment = false;
            this.LblJournalEntryCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLine1
            // 
            this.xrLine1.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.xrLine1.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Solid;
            this.xrLine1.Borders = DevExpress.XtraPrinting.BorderSide.Top;
            this.xrLine1.BorderWidth = 2F;
            this.xrLine1.LocationFloat = new DevExpress.Utils.PointFloat(19.32562F, 0F);
            this.xrLine1.Name = "xrLine1";
            this.xrLine1.SizeF = new System.Drawing.SizeF(737.3275F, 8.416667F);
            this.xrLine1.StylePriority.UseBorderColor = false;
            this.xrLine1.StylePriority.UseBorderDashStyle = false;
            this.xrLine1.StylePriority.UseBorders = false;
            this.xrLine1.StylePriority.UseBorderWidth = false;
            // 
            // xrTable1
            // 
            this.xrTable1.ForeColor = System.Drawing.Color.Black;
            this.xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(19.32562F, 10.00001F);
            this.xrTable1.Name = "xrTable1";
            this.xrTable1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow4,
            this.xrTableRow5,
            this.xrTableRow6,
            this.xrTableRow7,
            this.xrTableRowWithholding,
            this.xrTableRow9,
            this.xrTableRow10,
            this.xrTableRow8,
            this.xrTableRow3,
            this.xrTableRow11});
            this.xrTable1.SizeF = new System.Drawing.SizeF(737.3273F, 286.4583F);
            this.xrTable1.StylePriority.UseForeColor = false;
            // 
            // xrTableRow4
            // 
            this.xrTableRow4.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhTotal,
            this.xrTableCell17,
            this.txtAmountTotalWord});
            this.xrTableRow4.Name = "xrTableRow4";
            this.xrTableRow4.Weight = 1D;
            // 
            // FhTotal
            // 
            this.FhTotal.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.FhTotal.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.FhTotal.BorderWidth = 2F;
            this.FhTotal.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhTotal.ForeColor = System.Drawing.Color.Black;
            this.FhTotal.Multiline = true;
            this.FhTotal.Name = "FhTotal";
            this.FhTotal.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhTotal.StylePriority.UseBorderColor = false;
            this.FhTotal.StylePriority.UseBorders = false;
            this.FhTotal.StylePriority.UseBorderWidth = false;
            this.FhTotal.StylePriority.UseFont = false;
            this.FhTotal.StylePriority.UseForeColor = false;
            this.FhTotal.StylePriority.UsePadding = false;
            this.FhTotal.StylePriority.UseTextAlignment = false;
            this.FhTotal.Text = "FhTotal";
            this.FhTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhTotal.Weight = 50.78268528785576D;
            // 
            // xrTableCell17
            // 
            this.xrTableCell17.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell17.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrTableCell17.BorderWidth = 2F;
            this.xrTableCell17.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell17.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell17.Multiline = true;
            this.xrTableCell17.Name = "xrTableCell17";
            this.xrTableCell17.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell17.StylePriority.UseBorderColor = false;
            this.xrTableCell17.StylePriority.UseBorders = false;
            this.xrTableCell17.StylePriority.UseBorderWidth = false;
            this.xrTableCell17.StylePriority.UseFont = false;
            this.xrTableCell17.StylePriority.UseForeColor = false;
            this.xrTableCell17.StylePriority.UsePadding = false;
            this.xrTableCell17.StylePriority.UseTextAlignment = false;
            this.xrTableCell17.Text = "الإجمالي وقولاً";
            this.xrTableCell17.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell17.Weight = 20.21742250110398D;
            // 
            // txtAmountTotalWord
            // 
            this.txtAmountTotalWord.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.txtAmountTotalWord.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.txtAmountTotalWord.BorderWidth = 2F;
            this.txtAmountTotalWord.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.txtAmountTotalWord.ForeColor = System.Drawing.Color.Black;
            this.txtAmountTotalWord.Multiline = true;
            this.txtAmountTotalWord.Name = "txtAmountTotalWord";
            this.txtAmountTotalWord.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.txtAmountTotalWord.StylePriority.UseBorderColor = false;
            this.txtAmountTotalWord.StylePriority.UseBorders = false;
            this.txtAmountTotalWord.StylePriority.UseBorderWidth = false;
            this.txtAmountTotalWord.StylePriority.UseFont = false;
            this.txtAmountTotalWord.StylePriority.UseForeColor = false;
            this.txtAmountTotalWord.StylePriority.UsePadding = false;
            this.txtAmountTotalWord.StylePriority.UseTextAlignment = false;
            this.txtAmountTotalWord.Text = "txtAmountTotalWord";
            this.txtAmountTotalWord.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.txtAmountTotalWord.Weight = 110.44919217885554D;

            // 
            // xrTableRow5
            // 
            this.xrTableRow5.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhDis,
            this.xrTableCell18,
            this.txtA});
            this.xrTableRow5.Name = "xrTableRow5";
            this.xrTableRow5.Weight = 1D;
            // 
            // FhDis
            // 
            this.FhDis.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDis.Multiline = true;
            this.FhDis.Name = "FhDis";
            this.FhDis.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhDis.StylePriority.UseFont = false;
            this.FhDis.StylePriority.UsePadding = false;
            this.FhDis.StylePriority.UseTextAlignment = false;
            this.FhDis.Text = "FhDis";
            this.FhDis.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhDis.Weight = 75.36831237300036D;
            // 
            // xrTableCell18
            // 
            this.xrTableCell18.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell18.Multiline = true;
            this.xrTableCell18.Name = "xrTableCell18";
            this.xrTableCell18.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell18.StylePriority.UseFont = false;
            this.xrTableCell18.StylePriority.UsePadding = false;
            this.xrTableCell18.StylePriority.UseTextAlignment = false;
            this.xrTableCell18.Text = UiStrings.ItemNameHeader();
            this.xrTableCell18.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell18.Weight = 99.2902652430521D;
            // 
            // txtA
            // 
            this.txtA.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.txtA.Multiline = true;
            this.txtA.Name = "txtA";
            this.txtA.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.txtA.StylePriority.UseFont = false;
            this.txtA.StylePriority.UsePadding = false;
            this.txtA.StylePriority.UseTextAlignment = false;
            this.txtA.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.txtA.Weight = 94.636375002809D;
            // 
            // xrTableRow6
            // 
            this.xrTableRow6.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhExpensec,
            this.xrTableCell19,
            this.PayType2});
            this.xrTableRow6.Name = "xrTableRow6";
            this.xrTableRow6.Weight = 1D;
            // 
            // FhExpensec
            //            
            this.FhExpensec.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhExpensec.Multiline = true;
            this.FhExpensec.Name = "FhExpensec";
            this.FhExpensec.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhExpensec.StylePriority.UseFont = false;
            this.FhExpensec.StylePriority.UsePadding = false;
            this.FhExpensec.StylePriority.UseTextAlignment = false;
            this.FhExpensec.Text = "FhExpensec";
            this.FhExpensec.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhExpensec.Weight = 75.36833395237863D;
            // 
            // xrTableCell19
            // 
            this.xrTableCell19.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell19.Multiline = true;
            this.xrTableCell19.Name = "xrTableCell19";
            this.xrTableCell19.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell19.StylePriority.UseFont = false;
            this.xrTableCell19.StylePriority.UsePadding = false;
            this.xrTableCell19.StylePriority.UseTextAlignment = false;
            this.xrTableCell19.Text = "على العميل";
            this.xrTableCell19.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell19.Weight = 99.29026595561959D;
            // 
            // PayType2
            // 
            this.PayType2.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.PayType2.Multiline = true;
            this.PayType2.Name = "PayType2";
            this.PayType2.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.PayType2.StylePriority.UseFont = false;
            this.PayType2.StylePriority.UsePadding = false;
            this.PayType2.StylePriority.UseTextAlignment = false;
            this.PayType2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.PayType2.Weight = 94.63635271086326D;
            // 
            // xrTableRow7
            // 
            this.xrTableRow7.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhTax,
            this.xrTableCell6,
            this.xrTableCell7});
            this.xrTableRow7.Name = "xrTableRow7";
            this.xrTableRow7.Weight = 1D;
            // 
            // FhTax
            // 
            this.FhTax.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhTax.Multiline = true;
            this.FhTax.Name = "FhTax";
            this.FhTax.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhTax.StylePriority.UseFont = false;
            this.FhTax.StylePriority.UsePadding = false;
            this.FhTax.StylePriority.UseTextAlignment = false;
            this.FhTax.Text = "FhTax";
            this.FhTax.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhTax.Weight = 75.36833395237863D;
            // 
            // xrTableCell6
            // 
            this.xrTableCell6.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell6.Multiline = true;
            this.xrTableCell6.Name = "xrTableCell6";
            this.xrTableCell6.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell6.StylePriority.UseFont = false;
            this.xrTableCell6.StylePriority.UsePadding = false;
            this.xrTableCell6.StylePriority.UseTextAlignment = false;
            this.xrTableCell6.Text = "نوع الفاتورة";
            this.xrTableCell6.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell6.Weight = 99.29024366367383D;
            // 
            // xrTableCell7
            // 
            this.xrTableCell7.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell7.Multiline = true;
            this.xrTableCell7.Name = "xrTableCell7";
            this.xrTableCell7.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.xrTableCell7.StylePriority.UseFont = false;
            this.xrTableCell7.StylePriority.UsePadding = false;
            this.xrTableCell7.StylePriority.UseTextAlignment = false;
            this.xrTableCell7.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell7.Weight = 94.636375002809D;
            // 
            // xrTableRowWithholding
            // 
            this.xrTableRowWithholding.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhWithholding,
            this.LblWithholding,
            this.xrTableCellWithholdingPad});
            this.xrTableRowWithholding.Name = "xrTableRowWithholding";
            this.xrTableRowWithholding.Weight = 1D;
            // 
            // FhWithholding
            // 
            this.FhWithholding.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhWithholding.Multiline = true;
            this.FhWithholding.Name = "FhWithholding";
            this.FhWithholding.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhWithholding.StylePriority.UseFont = false;
            this.FhWithholding.StylePriority.UsePadding = false;
            this.FhWithholding.StylePriority.UseTextAlignment = false;
            this.FhWithholding.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhWithholding.Weight = 75.36833395237863D;
            // 
            // LblWithholding
            // 
            this.LblWithholding.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblWithholding.Multiline = true;
            this.LblWithholding.Name = "LblWithholding";
            this.LblWithholding.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.LblWithholding.StylePriority.UseFont = false;
            this.LblWithholding.StylePriority.UsePadding = false;
            this.LblWithholding.StylePriority.UseTextAlignment = false;
            this.LblWithholding.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.LblWithholding.Weight = 99.29024366367383D;
            // 
            // xrTableCellWithholdingPad
            // 
            this.xrTableCellWithholdingPad.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCellWithholdingPad.Multiline = true;
            this.xrTableCellWithholdingPad.Name = "xrTableCellWithholdingPad";
            this.xrTableCellWithholdingPad.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.xrTableCellWithholdingPad.StylePriority.UseFont = false;
            this.xrTableCellWithholdingPad.StylePriority.UsePadding = false;
            this.xrTableCellWithholdingPad.StylePriority.UseTextAlignment = false;
            this.xrTableCellWithholdingPad.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCellWithholdingPad.Weight = 94.636375002809D;
            // 
            // xrTableRow9
            // 
            this.xrTableRow9.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhAddition,
            this.xrTableCell15,
            this.xrTableCell16});
            this.xrTableRow9.Name = "xrTableRow9";
            this.xrTableRow9.Weight = 1D;
            // 
            // FhAddition
            // 
            this.FhAddition.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhAddition.Multiline = true;
            this.FhAddition.Name = "FhAddition";
            this.FhAddition.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhAddition.StylePriority.UseFont = false;
            this.FhAddition.StylePriority.UsePadding = false;
            this.FhAddition.StylePriority.UseTextAlignment = false;
            this.FhAddition.Text = "FhAddition";
            this.FhAddition.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhAddition.Weight = 75.36833395237863D;
            // 
            // xrTableCell15
            // 
            this.xrTableCell15.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell15.Multiline = true;
            this.xrTableCell15.Name = "xrTableCell15";
            this.xrTableCell15.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell15.StylePriority.UseFont = false;
            this.xrTableCell15.StylePriority.UsePadding = false;
            this.xrTableCell15.StylePriority.UseTextAlignment = false;
            this.xrTableCell15.Text = "طريقة الدفع";
            this.xrTableCell15.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell15.Weight = 99.29024366367383D;
            // 
            // xrTableCell16
            // 
            this.xrTableCell16.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell16.Multiline = true;
            this.xrTableCell16.Name = "xrTableCell16";
            this.xrTableCell16.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.xrTableCell16.StylePriority.UseFont = false;
            this.xrTableCell16.StylePriority.UsePadding = false;
            this.xrTableCell16.StylePriority.UseTextAlignment = false;
            this.xrTableCell16.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell16.Weight = 94.636375002809D;
            // 
            // xrTableRow10
            // 
            this.xrTableRow10.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhSafy,
            this.xrTableCell3,
            this.xrTableCell11});
            this.xrTableRow10.Name = "xrTableRow10";
            this.xrTableRow10.Weight = 1D;
            // 
            // FhSafy
            // 
            this.FhSafy.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhSafy.Multiline = true;
            this.FhSafy.Name = "FhSafy";
            this.FhSafy.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhSafy.StylePriority.UseFont = false;
            this.FhSafy.StylePriority.UsePadding = false;
            this.FhSafy.StylePriority.UseTextAlignment = false;
            this.FhSafy.Text = "FhSafy";
            this.FhSafy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhSafy.Weight = 75.36833395237863D;
            // 
            // xrTableCell3
            // 
            this.xrTableCell3.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell3.Multiline = true;
            this.xrTableCell3.Name = "xrTableCell3";
            this.xrTableCell3.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell3.StylePriority.UseFont = false;
            this.xrTableCell3.StylePriority.UsePadding = false;
            this.xrTableCell3.StylePriority.UseTextAlignment = false;
            this.xrTableCell3.Text = "تعليمات";
            this.xrTableCell3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell3.Weight = 30.00527612145832D;
            // 
            // xrTableCell11
            // 
            this.xrTableCell11.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell11.Multiline = true;
            this.xrTableCell11.Name = "xrTableCell11";
            this.xrTableCell11.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell11.StylePriority.UseFont = false;
            this.xrTableCell11.StylePriority.UsePadding = false;
            this.xrTableCell11.StylePriority.UseTextAlignment = false;
            this.xrTableCell11.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell11.Weight = 163.92134254502454D;
            // 
            // xrTableRow8
            // 
            this.xrTableRow8.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhDaf,
            this.xrTableCell12,
            this.PayType_});
            this.xrTableRow8.Name = "xrTableRow8";
            this.xrTableRow8.Weight = 1D;
            // 
            // FhDaf
            // 
            this.FhDaf.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDaf.Multiline = true;
            this.FhDaf.Name = "FhDaf";
            this.FhDaf.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhDaf.StylePriority.UseFont = false;
            this.FhDaf.StylePriority.UsePadding = false;
            this.FhDaf.StylePriority.UseTextAlignment = false;
            this.FhDaf.Text = "FhDaf";
            this.FhDaf.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhDaf.Weight = 75.36833395237863D;
            // 
            // xrTableCell12
            // 
            this.xrTableCell12.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell12.Multiline = true;
            this.xrTableCell12.Name = "xrTableCell12";
            this.xrTableCell12.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell12.StylePriority.UseFont = false;
            this.xrTableCell12.StylePriority.UsePadding = false;
            this.xrTableCell12.StylePriority.UseTextAlignment = false;
            this.xrTableCell12.Text = "شروط الدفع";
            this.xrTableCell12.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell12.Weight = 30.005276841277507D;
            // 
            // PayType_
            // 
            this.PayType_.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.PayType_.Multiline = true;
            this.PayType_.Name = "PayType_";
            this.PayType_.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.PayType_.StylePriority.UseFont = false;
            this.PayType_.StylePriority.UsePadding = false;
            this.PayType_.StylePriority.UseTextAlignment = false;
            this.PayType_.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.PayType_.Weight = 163.92134182520533D;
            // 
            // xrTableRow3
            // 
            this.xrTableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhMotabaqy,
            this.xrTableCell20,
            this.FhPrevBalance,
            this.NamePrevBalance});
            this.xrTableRow3.Name = "xrTableRow3";
            this.xrTableRow3.Weight = 1D;
            // 
            // FhMotabaqy
            // 
            this.FhMotabaqy.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhMotabaqy.Multiline = true;
            this.FhMotabaqy.Name = "FhMotabaqy";
            this.FhMotabaqy.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhMotabaqy.StylePriority.UseFont = false;
            this.FhMotabaqy.StylePriority.UsePadding = false;
            this.FhMotabaqy.StylePriority.UseTextAlignment = false;
            this.FhMotabaqy.Text = "FhMotabaqy";
            this.FhMotabaqy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhMotabaqy.Weight = 75.3683555317569D;
            // 
            // xrTableCell20
            // 
            this.xrTableCell20.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell20.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell20.ForeColor = System.Drawing.Color.White;
            this.xrTableCell20.Multiline = true;
            this.xrTableCell20.Name = "xrTableCell20";
            this.xrTableCell20.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0, 100F);
            this.xrTableCell20.StylePriority.UseBackColor = false;
            this.xrTableCell20.StylePriority.UseFont = false;
            this.xrTableCell20.StylePriority.UseForeColor = false;
            this.xrTableCell20.StylePriority.UsePadding = false;
            this.xrTableCell20.StylePriority.UseTextAlignment = false;
            this.xrTableCell20.Text = "المستحق";
            this.xrTableCell20.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell20.Weight = 30.005259758782742D;
            // 
            // FhPrevBalance
            // 
            this.FhPrevBalance.BackColor = System.Drawing.Color.Empty;
            this.FhPrevBalance.Font = new DevExpress.Drawing.DXFont("Arial", 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhPrevBalance.ForeColor = System.Drawing.Color.Black;
            this.FhPrevBalance.Multiline = true;
            this.FhPrevBalance.Name = "FhPrevBalance";
            this.FhPrevBalance.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.FhPrevBalance.StylePriority.UseBackColor = false;
            this.FhPrevBalance.StylePriority.UseFont = false;
            this.FhPrevBalance.StylePriority.UseForeColor = false;
            this.FhPrevBalance.StylePriority.UsePadding = false;
            this.FhPrevBalance.StylePriority.UseTextAlignment = false;
            this.FhPrevBalance.Text = "FhPrevBalance";
            this.FhPrevBalance.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhPrevBalance.Weight = 126.09276928963817D;
            // 
            // NamePrevBalance
            // 
            this.NamePrevBalance.BackColor = System.Drawing.Color.Empty;
            this.NamePrevBalance.Font = new DevExpress.Drawing.DXFont("Arial", 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.NamePrevBalance.ForeColor = System.Drawing.Color.Black;
            this.NamePrevBalance.Multiline = true;
            this.NamePrevBalance.Name = "NamePrevBalance";
            this.NamePrevBalance.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.NamePrevBalance.StylePriority.UseBackColor = false;
            this.NamePrevBalance.StylePriority.UseFont = false;
            this.NamePrevBalance.StylePriority.UseForeColor = false;
            this.NamePrevBalance.StylePriority.UsePadding = false;
            this.NamePrevBalance.StylePriority.UseTextAlignment = false;
            this.NamePrevBalance.Text = "الرصيد السابق";
            this.NamePrevBalance.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.NamePrevBalance.Weight = 37.82856803868368D;
            // 
            // xrTableRow11
            // 
            this.xrTableRow11.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.txtAmountMotabaqyWord});
            this.xrTableRow11.Name = "xrTableRow11";
            this.xrTableRow11.Weight = 1.1666669921875D;
            // 
            // txtAmountMotabaqyWord
            // 
            this.txtAmountMotabaqyWord.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.txtAmountMotabaqyWord.Multiline = true;
            this.txtAmountMotabaqyWord.Name = "txtAmountMotabaqyWord";
            this.txtAmountMotabaqyWord.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.txtAmountMotabaqyWord.StylePriority.UseFont = false;
            this.txtAmountMotabaqyWord.StylePriority.UsePadding = false;
            this.txtAmountMotabaqyWord.StylePriority.UseTextAlignment = false;
            this.txtAmountMotabaqyWord.Text = "txtAmountMotabaqyWord";
            this.txtAmountMotabaqyWord.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomCenter;
            this.txtAmountMotabaqyWord.Weight = 269.29495261886143D;
            // 
            // PageHeader
            // 
            this.PageHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrTable2});
            this.PageHeader.HeightF = 38.29169F;
            this.PageHeader.Name = "PageHeader";
            // 
            // xrTable2
            // 
            this.xrTable2.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.xrTable2.BorderColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.xrTable2.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrTable2.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F);
            this.xrTable2.LocationFloat = new DevExpress.Utils.PointFloat(19.32566F, 0F);
            this.xrTable2.Name = "xrTable2";
            this.xrTable2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable2.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow2});
            this.xrTable2.SizeF = new System.Drawing.SizeF(738.3693F, 38.29167F);
            this.xrTable2.StylePriority.UseBackColor = false;
            this.xrTable2.StylePriority.UseBorderColor = false;
            this.xrTable2.StylePriority.UseBorders = false;
            this.xrTable2.StylePriority.UseFont = false;
            this.xrTable2.StylePriority.UseTextAlignment = false;
            this.xrTable2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrTableRow2
            // 
            this.xrTableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.xrTableCell10,
            this.xrTableCell4,
            this.xrTableCell9,
            this.xrTableCell5,
            this.xrTableCell8,
            this.xrTableCell1});
            this.xrTableRow2.Name = "xrTableRow2";
            this.xrTableRow2.Weight = 1D;
            // 
            // xrTableCell10
            // 
            this.xrTableCell10.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell10.BorderColor = System.Drawing.SystemColors.ButtonShadow;
            this.xrTableCell10.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell10.ForeColor = System.Drawing.Color.White;
            this.xrTableCell10.Multiline = true;
            this.xrTableCell10.Name = "xrTableCell10";
            this.xrTableCell10.StylePriority.UseBackColor = false;
            this.xrTableCell10.StylePriority.UseBorderColor = false;
            this.xrTableCell10.StylePriority.UseFont = false;
            this.xrTableCell10.StylePriority.UseForeColor = false;
            this.xrTableCell10.Text = "الإجمالي";
            this.xrTableCell10.Weight = 1.1283798206620572D;
            // 
            // xrTableCell4
            // 
            this.xrTableCell4.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell4.BorderColor = System.Drawing.SystemColors.ButtonShadow;
            this.xrTableCell4.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell4.ForeColor = System.Drawing.Color.White;
            this.xrTableCell4.Multiline = true;
            this.xrTableCell4.Name = "xrTableCell4";
            this.xrTableCell4.StylePriority.UseBackColor = false;
            this.xrTableCell4.StylePriority.UseBorderColor = false;
            this.xrTableCell4.StylePriority.UseFont = false;
            this.xrTableCell4.StylePriority.UseForeColor = false;
            this.xrTableCell4.Text = UiStrings.ItemNameHeader();
            this.xrTableCell4.Weight = 0.8279640055408791D;
            // 
            // xrTableCell9
            // 
            this.xrTableCell9.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell9.BorderColor = System.Drawing.SystemColors.ButtonShadow;
            this.xrTableCell9.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell9.ForeColor = System.Drawing.Color.White;
            this.xrTableCell9.Multiline = true;
            this.xrTableCell9.Name = "xrTableCell9";
            this.xrTableCell9.StylePriority.UseBackColor = false;
            this.xrTableCell9.StylePriority.UseBorderColor = false;
            this.xrTableCell9.StylePriority.UseFont = false;
            this.xrTableCell9.StylePriority.UseForeColor = false;
            this.xrTableCell9.Text = "الكمية";
            this.xrTableCell9.Weight = 0.6509473618429539D;
            // 
            // xrTableCell5
            // 
            this.xrTableCell5.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell5.BorderColor = System.Drawing.SystemColors.ButtonShadow;
            this.xrTableCell5.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell5.ForeColor = System.Drawing.Color.White;
            this.xrTableCell5.Multiline = true;
            this.xrTableCell5.Name = "xrTableCell5";
            this.xrTableCell5.StylePriority.UseBackColor = false;
            this.xrTableCell5.StylePriority.UseBorderColor = false;
            this.xrTableCell5.StylePriority.UseFont = false;
            this.xrTableCell5.StylePriority.UseForeColor = false;
            this.xrTableCell5.Text = "سعر";
            this.xrTableCell5.Weight = 0.8301785009570308D;
            // 
            // xrTableCell8
            // 
            this.xrTableCell8.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell8.BorderColor = System.Drawing.SystemColors.ButtonShadow;
            this.xrTableCell8.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell8.ForeColor = System.Drawing.Color.White;
            this.xrTableCell8.Multiline = true;
            this.xrTableCell8.Name = "xrTableCell8";
            this.xrTableCell8.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 15, 0, 0, 100F);
            this.xrTableCell8.StylePriority.UseBackColor = false;
            this.xrTableCell8.StylePriority.UseBorderColor = false;
            this.xrTableCell8.StylePriority.UseFont = false;
            this.xrTableCell8.StylePriority.UseForeColor = false;
            this.xrTableCell8.StylePriority.UsePadding = false;
            this.xrTableCell8.StylePriority.UseTextAlignment = false;
            this.xrTableCell8.Text = UiStrings.DescriptionHeader();
            this.xrTableCell8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.xrTableCell8.Weight = 3.1075895519653387D;
            // 
            // xrTableCell1
            // 
            this.xrTableCell1.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell1.BorderColor = System.Drawing.SystemColors.ButtonShadow;
            this.xrTableCell1.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell1.ForeColor = System.Drawing.Color.White;
            this.xrTableCell1.Multiline = true;
            this.xrTableCell1.Name = "xrTableCell1";
            this.xrTableCell1.StylePriority.UseBackColor = false;
            this.xrTableCell1.StylePriority.UseBorderColor = false;
            this.xrTableCell1.StylePriority.UseFont = false;
            this.xrTableCell1.StylePriority.UseForeColor = false;
            this.xrTableCell1.Text = UiStrings.NoHeader();
            this.xrTableCell1.Weight = 0.4549418123396466D;
            // 
            // FatoraReportA4Ganeral
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader,
            this.ReportFooter,
            this.PageHeader});
            this.DrawWatermark = true;
            this.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9.75F);
            this.ForeColor = System.Drawing.Color.White;
            this.Margins = new DevExpress.Drawing.DXMargins(23F, 23F, 9.375F, 101.7654F);
            this.PageHeight = 1169;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            this.PrinterName = "XeeC";
            this.Version = "22.1";
            xrWatermark1.Id = "ناتج من برنامج قراءة بتقنية الذكاء الاصطناعي بالإصدار السنوي PRO2026. Dordavik Pro Code";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
    }
}
