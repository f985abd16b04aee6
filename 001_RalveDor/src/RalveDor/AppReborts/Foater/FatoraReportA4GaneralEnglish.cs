/*
 * Fills an English A4 invoice layout with company, customer, payment and money data, and binds its
 * detail table to the item rows of a DataTable. The constructor writes the company header and
 * hides the previous-balance cells. LoadInvoiceData then sets the data source, resolves currency
 * names and symbols, and formats every footer amount. It writes some controls through fields and
 * others by name through SetText, and calls DataBainding last so the detail cells bind to the
 * table just assigned. SetPrevBalance is a separate call, and because LoadInvoiceData also writes
 * FhPrevBalance.Text, whichever of the two runs later decides that cell's text.
 */
using System;
using System.Data;
using DevExpress.XtraPrinting;
using RalveDor.Classes;
using App;
using Localization2;

namespace RalveDor.AppReborts.Foater
{
    public partial class FatoraReportA4GaneralEnglish : DevExpress.XtraReports.UI.XtraReport
    {
        private readonly CompanyInfo xInFo = new CompanyInfo();
        public FatoraReportA4GaneralEnglish()
        {
            InitializeComponent();
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
            LblComName.Text = ContactFormatter.GetCompanyName();
            ComActivite.Text = ContactFormatter.GetActivity();
            LblAddress.Text = ContactFormatter.GetAddress();
            UserName.Text = UiStrings.PreparedByPrefix() + ContactFormatter.FormatName(AppSettings2.Default.CurrUserFullName);
            LblPhone.Text = ContactFormatter.GetPhone();

            // CanShrink lets the footer and the previous-balance cells collapse when they are
            // hidden or empty, so they leave no blank space.
            ReportFooter.CanShrink = true;
            FhPrevBalance.CanShrink = true;
            NamePrevBalance.CanShrink = true;

            // Previous balance starts hidden with no text; only SetPrevBalance turns it on.
            FhPrevBalance.Visible = false;
            FhPrevBalance.Text = string.Empty;
            NamePrevBalance.Visible = false;
            NamePrevBalance.Text = string.Empty;
        }
        /// <summary>
        /// Binds the six detail-row cells to item fields whose names come from UiStrings. Only the
        /// serial cell gets a page-running summary, so its numbering restarts on each page.
        /// LoadInvoiceData calls this after setting DataSource.
        /// </summary>
        public void DataBainding()
        {
            Bind(No, UiStrings.SerialField(), true);
            Bind(FbItem, UiStrings.ItemNameField(), false);
            Bind(FbQty, UiStrings.QuantityField(), false);
            Bind(FbPrice, UiStrings.PriceField(), false);
            Bind(FbDis, UiStrings.ItemDiscountField(), false);
            Bind(FbTotal, UiStrings.ItemTotalField(), false);
        }
        /// <summary>
        /// A null control is ignored. Existing expression bindings are cleared first, so calling
        /// this again replaces the binding rather than adding a second one.
        /// </summary>
        private static void Bind(DevExpress.XtraReports.UI.XRControl control, string fieldName, bool showTotal = false)
        {
            if(control == null)
            {
                return;
            }

            control.ExpressionBindings.Clear();
            control.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), fieldName));

            // The summary and the fixed centre alignment apply only when showTotal is true and the
            // control is a table cell. Any other control type gets just the binding.
            if(showTotal && control is DevExpress.XtraReports.UI.XRTableCell table)
            {
                // The designer's summary on the cell is replaced by a new one that also runs per
                // page.
                table.Summary = new DevExpress.XtraReports.UI.XRSummary
                {
                    Running = DevExpress.XtraReports.UI.SummaryRunning.Page
                };
                table.TextAlignment = TextAlignment.MiddleCenter;
                table.CanGrow = false;
            }
        }

        /// <summary>
        /// The row shows only when the ShowPrevBalanceInInvoice setting is on and the balance is
        /// not near zero. For example, 0.00005 is treated as zero and hidden, while -12.5 is shown.
        /// Visibility is set only here and in the constructor.
        /// </summary>
        public void SetPrevBalance(decimal prevBalance, string currencyName = null)
        {
            bool show = AppSettings2.Default.ShowPrevBalanceInInvoice
                && Math.Abs(prevBalance) > 0.0001m;

            FhPrevBalance.Visible = show;
            NamePrevBalance.Visible = show;

            // With no currency name, the balance uses the base-amount format. Otherwise it is
            // formatted with the currency label and no symbol.
            FhPrevBalance.Text = show
                ? (string.IsNullOrWhiteSpace(currencyName)
                    ? ReportHelpers.FormatBaseAmount(prevBalance)
                    : ReportHelpers.FormatAmountWithLabelAndNote(prevBalance, currencyName, null))
                : string.Empty;

            NamePrevBalance.Text = show
                ? UiStrings.PreviousBalanceLabel()
                : string.Empty;
        }

        /// <summary>
        /// The optional parameters default to null. Null expenses, bearer id and withholding each
        /// fall back to a value computed below, and null base-currency values keep the base summary
        /// hidden.
        /// </summary>
        public void LoadInvoiceData(DataTable invoiceItems, DateTime fhDate, string fhCode,string reciptNo, string accName, string accPhone, string accaddrees, string fhNote,string fhPayType, string fhType, decimal fhTotal, decimal fhDaf, decimal fhMotabaqy, decimal fhNet, decimal fhDis,decimal fhEdafy, decimal fhTax, long fhRef, string CurrName, string ZabonName,decimal fhTotalQty, string NumberWord,
            string baseCurrencyName = null, decimal? exchangeRate = null,
            decimal? fhNetBase = null, decimal? fhRemainingBase = null, decimal? fhExpenses = null, int? expensesBearerId = null,
            string documentCurrencySymbol = null, string journalEntryCode = null, string costCenterName = null,
            decimal? fhWithholding = null, decimal? withholdingPercent = null)
        {
            // The data source is set first, so that DataBainding at the end binds the detail cells
            // to these rows.
            DataSource = invoiceItems;
            string moneyCurr = ReportHelpers.ChooseCurrencyName(CurrName, baseCurrencyName, exchangeRate);
            string baseCurr = ReportHelpers.TrimOrFallback(baseCurrencyName);
            string moneySym = ReportHelpers.ResolveCurrencySymbol(moneyCurr, documentCurrencySymbol);
            string accLabel = ReportHelpers.TrimOrDefault(accName, ZabonName);

            // When fhExpenses is null, the table's ExtendedProperties are searched under four keys
            // in order. The result is 0 if none is present.
            decimal safeExpenses = fhExpenses ?? GetExtendedDecimal(invoiceItems, UiStrings.ExpensesKey(), UiStrings.Expenses(), UiStrings.ExpensesAltKey(), UiStrings.TotalExpensesKey());
            // A missing bearer id becomes 0, which GetExpensesBearerText shows as the general expenses
            // caption.
            int safeBearerId = expensesBearerId ?? GetExtendedInt(invoiceItems, UiStrings.ExpensesBearerKey(), 0);
            // Net words prefer the stored NumberWord text once known prefixes are stripped.
            // Balance words are always generated from fhMotabaqy.
            string amountNetWords = AmountWords(NumberWord, fhNet, moneyCurr);
            string amountMotabaqyWords = AmountWords(fhMotabaqy, moneyCurr);

            FhDate.Text = fhDate.ToString(UiStrings.DateFormat());
            FhCode.Text = fhCode ?? string.Empty;
            // A non-positive reference leaves the barcode empty.
            FhRef.Text = fhRef > 0 ? fhRef.ToString() : string.Empty;
            // LblJournalEntryCode is a field, but it is set by name through SetText, which does
            // nothing if no control matches.
            SetText("LblJournalEntryCode", JournalEntryLbl(fhRef, journalEntryCode, costCenterName));

            // A blank receipt number clears both the value and its caption, so neither prints.
            if (string.IsNullOrWhiteSpace(reciptNo))
            {
                ReciptNo.Text = string.Empty;
                NameReciptNo.Text = string.Empty;
            }
            else
            {
                ReciptNo.Text = reciptNo.Trim();
                NameReciptNo.Text = UiStrings.ReceiptNoLabel();
            }

            PayType.Text = UiStrings.PaymentPrefix() + GetInvoicePaymentTypeText(fhType, fhPayType, moneyCurr);
            AccName.Text = ContactFormatter.JoinContactParts(accLabel, accPhone, accaddrees);

            FhTotal.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTotal, moneyCurr, moneySym);
            FhDis.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDis, moneyCurr, moneySym);
            FhExpensec.Text = ReportHelpers.FormatAmountWithLabelAndNote(safeExpenses, moneyCurr, moneySym);
            FhTax.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTax, moneyCurr, moneySym);
            FhAddition.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, moneyCurr, moneySym);
            FhDaf.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, moneyCurr, moneySym);
            FhMotabaqy.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhMotabaqy, moneyCurr, moneySym);
            xrTableCell19.Text = GetExpensesBearerText(safeBearerId);
            // The caption switches to the negative-balance label whenever the balance is below
            // zero, including small values such as -0.01.
            xrTableCell20.Text = fhMotabaqy < 0 ? UiStrings.NegativeBalanceLabel() : UiStrings.BalanceLabel();
            txtAmountTotalWord.Text = amountNetWords;
            // This overwrites any text SetPrevBalance put in this cell. Its visibility is left as
            // it was.
            FhPrevBalance.Text = amountMotabaqyWords;

            FhSafy.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhNet, moneyCurr, moneySym);
            txtAmountMotabaqyWord.Text = GetCurrencyReferenceText(moneyCurr, baseCurr, exchangeRate);

            // The tax row's left cell is always blank.
            xrTableCell7.Text = string.Empty;

            PayType_.Text = GetPayMethodText(fhType, fhPayType);

            // These name-based writes repeat values already assigned through fields above. Names
            // taken from UiStrings that match no control in this layout are skipped by SetText.
            SetText("FhSafy", ReportHelpers.FormatAmountWithLabelAndNote(fhNet, moneyCurr, moneySym));
            SetText(UiStrings.InvoiceAdditionsName(), ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, moneyCurr, moneySym));
            SetText("FhTax", ReportHelpers.FormatAmountWithLabelAndNote(fhTax, moneyCurr, moneySym));
            SetText("FhDaf", ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, moneyCurr, moneySym));
            SetText(UiStrings.InvoiceExpensesName(), ReportHelpers.FormatAmountWithLabelAndNote(safeExpenses, moneyCurr, moneySym));
            SetText(UiStrings.InvoiceExpensesAltName(), ReportHelpers.FormatAmountWithLabelAndNote(safeExpenses, moneyCurr, moneySym));
            SetText("FhAddition", ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, moneyCurr, moneySym));
            SetText(UiStrings.TaxCaptionName(), UiStrings.TaxLabel());

            // Withholding defaults to 0 when not passed. That total is what
            // ReportHelpers.SetControlsVisible receives for the withholding row.
            decimal whTotal = fhWithholding ?? 0m;
            SetText("FhWithholding", ReportHelpers.FormatAmountWithLabelAndNote(whTotal, moneyCurr, moneySym));
            SetText("LblWithholding", ReportHelpers.AppendFormattedAmount(UiStrings.WithholdingLabel(), withholdingPercent));
            ReportHelpers.SetControlsVisible(this, whTotal, new[] { "xrTableRowWithholding" });

            SetText(UiStrings.TotalQuantityName(), ReportHelpers.FormatAmountInvariant(fhTotalQty));

            SetText(UiStrings.AmountWordsName(), amountNetWords);
            SetText(UiStrings.AmountWordsAltName(), amountNetWords);
            SetText(UiStrings.BalanceWordsName(), amountMotabaqyWords);

            SetText(UiStrings.CurrencyNameControl(), ZabonName ?? string.Empty);
            SetText(UiStrings.AccountPhoneName(), accPhone ?? string.Empty);
            SetText(UiStrings.AccountAddressName(), accaddrees ?? string.Empty);
            // For card or visa payments the pay-method control is blanked; otherwise it gets the
            // mapped pay type.
            SetText(UiStrings.PayMethodName(), PayMethodIsVisa(fhType, fhPayType) ? string.Empty : GetPayType(fhPayType));
            SetText(UiStrings.PayStatusName(), GetPayType(fhType));
            SetText(UiStrings.InvoiceNoteName(), fhNote ?? string.Empty);
            SetText(UiStrings.AccountNameControl(), accLabel);

            // A blank or whitespace note hides the note label entirely. Otherwise the label shows
            // the note after the prefix.
            if(string.IsNullOrWhiteSpace(fhNote))
            {
                LblNote.Text = string.Empty;
                LblNote.Visible = false;
            }
            else
            {
                LblNote.Text = UiStrings.NotePrefix() + fhNote;
                LblNote.Visible = true;
            }

            // The base-currency summary needs both base amounts and a document currency that
            // differs from the base one, compared without case. For example, "USD" against "usd"
            // counts as the same, so all three base fields are blanked.
            bool showBaseSummary = fhNetBase.HasValue
                && fhRemainingBase.HasValue
                && !string.Equals(moneyCurr, baseCurr, StringComparison.OrdinalIgnoreCase);

            // The exchange rate also needs a value of its own, so a null rate leaves it empty even
            // when the summary shows.
            SetText(UiStrings.ExchangeRateName(), showBaseSummary && exchangeRate.HasValue ? ReportHelpers.FormatAmountNumeric(exchangeRate.Value) : string.Empty);
            SetText(UiStrings.NetInBaseCurrencyName(), showBaseSummary ? ReportHelpers.FormatAmountWithLabelAndNote(fhNetBase.Value, baseCurr, null) : string.Empty);
            SetText(UiStrings.RemainingInBaseCurrencyName(), showBaseSummary ? ReportHelpers.FormatAmountWithLabelAndNote(fhRemainingBase.Value, baseCurr, null) : string.Empty);

            // The binding runs last, after the DataSource assignment at the top.
            DataBainding();
        }

        /// <summary>
        /// Bearer 1 gives the received label and 2 the spent label. Any other value, including the
        /// 0 used when none is found, gives the general expenses caption.
        /// </summary>
        private static string GetExpensesBearerText(int bearer)
        {
            if(bearer == 1)
            {
                return UiStrings.ReceivedLabel();
            }

            if(bearer == 2)
            {
                return UiStrings.SpentLabel();
            }

            return UiStrings.Expenses();
        }

        /// <summary>
        /// Stored words win when anything is left after StoredWords strips a known prefix. For
        /// example, a stored value that is only a prefix plus colon leaves nothing, so the text is
        /// rebuilt from value and currency.
        /// </summary>
        private static string AmountWords(string stored, decimal value, string moneyCurr)
        {
            string fromStore = StoredWords(stored);

            if(!string.IsNullOrWhiteSpace(fromStore))
            {
                return UiStrings.AmountWordsPrefix() + fromStore;
            }

            return ReportHelpers.AppendCurrencyAmount(UiStrings.TotalWords(), value, moneyCurr);
        }

        /// <summary>
        /// The sign picks the prefix, and the amount is written as an absolute value. For example,
        /// -250 gives the negative prefix followed by 250. Magnitudes up to 0.0001 give the zero
        /// wording.
        /// </summary>
        private static string AmountWords(decimal value, string moneyCurr)
        {
            string prefix = value < 0 ? UiStrings.TotalWordsNegative() : UiStrings.TotalWordsPositive();

            if(Math.Abs(value) <= 0.0001m)
            {
                return prefix + UiStrings.ZeroWords();
            }

            return ReportHelpers.AppendCurrencyAmount(prefix, Math.Abs(value), moneyCurr);
        }

        private static string StoredWords(string stored)
        {
            if(string.IsNullOrWhiteSpace(stored))
            {
                return string.Empty;
            }

            // Only the first matching prefix in array order is removed, compared without case. A
            // shorter prefix listed earlier therefore stops a longer one from being tried.
            string t = stored.Trim();
            string[] prefixes = {
                UiStrings.StoredWordsPrefix1(), UiStrings.StoredWordsPrefix2(), UiStrings.StoredWordsPrefix3(),
                UiStrings.StoredWordsPrefix4(), UiStrings.StoredWordsPrefix5(), UiStrings.StoredWordsPrefix6(),
                UiStrings.StoredWordsPrefix7(), UiStrings.StoredWordsPrefix8(), UiStrings.StoredWordsPrefix9(),
                UiStrings.TotalWords(), UiStrings.TotalWordsPositive(), UiStrings.TotalWordsNegative()
            };

            foreach(string p in prefixes)
            {
                if(t.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    t = t.Substring(p.Length).Trim();

                    // After a prefix, a leading ColonSuffix is dropped by removing one character,
                    // and the rest is trimmed again.
                    if(t.StartsWith(UiStrings.ColonSuffix()))
                    {
                        t = t.Substring(1).Trim();
                    }

                    break;
                }
            }

            // Text with no matching prefix comes back trimmed but otherwise unchanged.
            return t;
        }

        private static string GetCurrencyReferenceText(string shownCurrency, string baseCurrency, decimal? exchangeRate)
        {
            // No reference line is produced when either currency is blank or both are the same,
            // ignoring case.
            if(string.IsNullOrWhiteSpace(shownCurrency) || string.IsNullOrWhiteSpace(baseCurrency)
                || string.Equals(shownCurrency, baseCurrency, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            string line = UiStrings.ExchangeRatePrefix() + baseCurrency;

            // The rate is appended only when it is present and positive. Zero or negative rates
            // leave just the base currency name.
            if(exchangeRate.HasValue && exchangeRate.Value > 0m)
            {
                line += UiStrings.ExchangeRateSeparator() + ReportHelpers.FormatAmountNumeric(exchangeRate.Value);
            }

            return line;
        }

        /// <summary>
        /// A journal entry code takes priority over the reference number. For example, code " JE-7
        /// " with reference 55 gives the journal prefix plus "JE-7". With no code, reference 55
        /// gives the reference prefix plus 55, and reference 0 gives nothing.
        /// </summary>
        private static string JournalEntryLbl(long fhRef, string journalEntryCode, string costCenterName)
        {
            string codeLabel = !string.IsNullOrWhiteSpace(journalEntryCode)
                ? UiStrings.JournalEntryPrefix() + journalEntryCode.Trim()
                : fhRef > 0 ? UiStrings.JournalReferencePrefix() + fhRef.ToString() : string.Empty;
            string ccName = (costCenterName ?? string.Empty).Trim();

            // A cost centre name is placed before the code label and joined with the comma
            // separator. It stands alone when there is no code label.
            if(string.IsNullOrWhiteSpace(ccName))
            {
                return codeLabel;
            }

            if(!string.IsNullOrWhiteSpace(codeLabel))
            {
                return UiStrings.CostCenterPrefix() + ccName + UiStrings.CommaSeparator() + codeLabel;
            }

            return UiStrings.CostCenterPrefix() + ccName;
        }

        /// <summary>
        /// The payment kind comes from the card or visa check first and falls back to the mapped
        /// fhType. The method is omitted for card payments.
        /// </summary>
        private static string GetInvoicePaymentTypeText(string fhType, string fhPayType, string currency)
        {
            string payKind = GetCardPaymentLabel(fhType, fhPayType);

            if(string.IsNullOrWhiteSpace(payKind))
            {
                payKind = GetPayType(fhType);
            }

            string payVia = PayMethodIsVisa(fhType, fhPayType) ? string.Empty : GetPayType(fhPayType);
            string currencyText = ContactFormatter.TranslateCurrencyName(currency);

            // The four branches join whichever of kind, method and translated currency are
            // non-blank. For example, a kind and a method with no currency give kind, separator,
            // method, with no dash.
            if(string.IsNullOrWhiteSpace(payKind) && string.IsNullOrWhiteSpace(payVia))
            {
                return currencyText;
            }

            if(string.IsNullOrWhiteSpace(payVia))
            {
                return string.IsNullOrWhiteSpace(currencyText) ? payKind : payKind + UiStrings.DashSeparator() + currencyText;
            }

            if(string.IsNullOrWhiteSpace(payKind))
            {
                return string.IsNullOrWhiteSpace(currencyText) ? payVia : payVia + UiStrings.DashSeparator() + currencyText;
            }

            return string.IsNullOrWhiteSpace(currencyText) ? payKind + UiStrings.PayTypeSeparator() + payVia : payKind + UiStrings.PayTypeSeparator() + payVia + UiStrings.DashSeparator() + currencyText;
        }

        /// <summary>
        /// Card payments show no method line, and an unmapped blank pay type also yields an empty
        /// string.
        /// </summary>
        private static string GetPayMethodText(string fhType, string fhPayType)
        {
            if(PayMethodIsVisa(fhType, fhPayType))
            {
                return string.Empty;
            }

            string payTypeText = GetPayType(fhPayType);
            return string.IsNullOrWhiteSpace(payTypeText) ? string.Empty : UiStrings.PayTypePrefix() + payTypeText;
        }

        private static bool PayMethodIsVisa(string fhType, string fhPayType)
        {
            // Type and pay type are joined with a separator, and each marker is searched as a
            // substring without case. A marker found in either field counts.
            string method = ((fhType ?? string.Empty) + UiStrings.FieldSeparator() + (fhPayType ?? string.Empty)).Trim();

            return method.IndexOf(UiStrings.VisaEn(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.VisaAr(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.CardEn(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.CardAr(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.CreditCardAr(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetCardPaymentLabel(string fhType, string fhPayType)
        {
            string method = ((fhType ?? string.Empty) + UiStrings.FieldSeparator() + (fhPayType ?? string.Empty)).Trim();

            // Visa markers are checked before card markers, so text containing both gets the visa
            // label.
            if(method.IndexOf(UiStrings.VisaEn(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.VisaAr(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.VisaAr();
            }

            if(method.IndexOf(UiStrings.CardEn(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.CardAr(), StringComparison.OrdinalIgnoreCase) >= 0
                || method.IndexOf(UiStrings.CreditCardAr(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.CardAr();
            }

            return string.Empty;
        }

        /// <summary>
        /// Matching is exact and case-sensitive after trimming. Several different inputs map to the
        /// same label, such as two keywords for bank and two for deferred.
        /// </summary>
        private static string GetPayType(string text)
        {
            if(string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string t = text.Trim();

            if(t == UiStrings.SimplifiedInvoiceTitle() || t == UiStrings.BankKeyword())
            {
                return UiStrings.BankPayLabel();
            }

            if(t == UiStrings.MixedPayKeyword())
            {
                return UiStrings.MixedPayLabel();
            }

            if(t == UiStrings.CashKeyword() || t == UiStrings.DefaultCustomerName())
            {
                return UiStrings.CashPayLabel();
            }

            if(t == UiStrings.DeferredKeyword() || t == UiStrings.DeferredKeywordAlt())
            {
                return UiStrings.DeferredPayLabel();
            }

            if(t == UiStrings.TaxInvoiceKeyword() || t == UiStrings.TaxInvoiceTitle())
            {
                return UiStrings.NetworkPayLabel();
            }

            if(t == UiStrings.CardKeyword())
            {
                return UiStrings.CardPayLabel();
            }

            if(t == UiStrings.TransferKeyword())
            {
                return UiStrings.TransferPayLabel();
            }

            if(t == UiStrings.CardEn())
            {
                return UiStrings.CardAr();
            }

            if(t == UiStrings.CreditKeyword())
            {
                return UiStrings.CreditPayLabel();
            }

            if(t == UiStrings.VisaEn())
            {
                return UiStrings.VisaAr();
            }

            // Text that matches no keyword is returned as trimmed, so unknown pay types print
            // unchanged.
            return t;
        }

        /// <summary>
        /// Keys are tried in order, skipping blank ones. The first key present wins even if its
        /// value converts to 0, and later keys are not consulted. A null table or key list gives 0.
        /// </summary>
        private static decimal GetExtendedDecimal(DataTable dtt, params string[] keys)
        {
            if(dtt == null || keys == null)
            {
                return 0m;
            }

            foreach(string key in keys)
            {
                if(string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if(dtt.ExtendedProperties.ContainsKey(key))
                {
                    return ReportHelpers.ConvertToDecimal(dtt.ExtendedProperties[key]);
                }
            }

            return 0m;
        }

        /// <summary>
        /// A missing key, null or DBNull gives the default. Boxed ints are returned directly. Other
        /// values are parsed as invariant integers, so "2" gives 2, while "2.0" or "abc" fall back
        /// to the default.
        /// </summary>
        private static int GetExtendedInt(DataTable dtt, string fkey, int defaultValue)
        {
            if(dtt == null || string.IsNullOrWhiteSpace(fkey) || !dtt.ExtendedProperties.ContainsKey(fkey))
            {
                return defaultValue;
            }

            object raw = dtt.ExtendedProperties[fkey];

            if(raw == null || raw == DBNull.Value)
            {
                return defaultValue;
            }

            if(raw is int i)
            {
                return i;
            }

            if(int.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// The name is searched through nested controls, ignoring case. A null value is written as
        /// an empty string, and an unknown name changes nothing.
        /// </summary>
        private void SetText(string controlName, string value)
        {
            DevExpress.XtraReports.UI.XRControl ctrl = FindControl(controlName, true);

            if(ctrl != null)
            {
                ctrl.Text = value ?? string.Empty;
            }
        }
    }
}
