/*
 * Prints a landscape A5 English sales invoice with DevExpress XtraReports. The constructor fills
 * the company header, and LoadInvoiceData takes the item rows and header values, sets the
 * DataTable as the report's data source, writes formatted amounts and text into controls, then
 * rebinds the detail cells to columns. Controls held in fields are set directly, while others are
 * reached by name through SetTextSafe, which skips any name it cannot find. Small static helpers
 * build the payment-type, currency-pair, reference and amount-in-words strings by matching
 * keywords in the raw text.
 */
using System;
using System.Data;
using System.Drawing;
using DevExpress.XtraPrinting;
using RalveDor.Classes;
using RalveDor;
using App;

namespace RalveDor.AppReborts.Foater
{
    /// <summary>
    /// التقرير القياسي A5 عرضي باللغة الإنجليزية.
    /// </summary>
    public class FatoraReportA5GaneralEnglish : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Released by Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.ReportFooterBand ReportFooter;
        private DevExpress.XtraReports.UI.XRLabel LblJournalEntryCode;
        private DevExpress.XtraReports.UI.XRTable xrTable1;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow4;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow6;
        /// <summary>
        /// Footer row with the withholding label and amount. LoadInvoiceData passes its name
        /// string, not this field, to ReportHelpers.SetControlsVisible, so its Name must stay
        /// "xrTableRowWithholding".
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableRow xrTableRowWithholding;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCellWithholdingPad;
        /// <summary>
        /// LblWithholding and FhWithholding are written through SetTextSafe by name, so their Name
        /// values must not change in the designer.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell LblWithholding;
        private DevExpress.XtraReports.UI.XRTableCell FhWithholding;
        private DevExpress.XtraReports.UI.XRTableCell TxtWord;
        /// <summary>
        /// Code128 barcode in the bottom margin. LoadInvoiceData gives it the invoice reference
        /// number, or empty text when the reference is zero or negative.
        /// </summary>
        private DevExpress.XtraReports.UI.XRBarCode FhRef;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow3;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell3;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow5;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell2;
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
        /// <summary>
        /// Single-row table in the Detail band. The band repeats once per row of the DataTable set
        /// as DataSource, and each cell's text comes from the expression bindings added by
        /// DataBainding.
        /// </summary>
        public DevExpress.XtraReports.UI.XRTable TbDetails;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow1;
        private DevExpress.XtraReports.UI.XRTableCell FbTotal;
        private DevExpress.XtraReports.UI.XRTableCell FbDis;
        private DevExpress.XtraReports.UI.XRTableCell FbQty;
        private DevExpress.XtraReports.UI.XRTableCell FbPrice;
        private DevExpress.XtraReports.UI.XRTableCell FbItem;
        /// <summary>
        /// Serial cell. The designer gives it a page-scoped running summary, and BindDetailField
        /// replaces that with a new summary of the same scope.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell No;
        private DevExpress.XtraReports.UI.XRTableCell FhTotal;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell17;
        private DevExpress.XtraReports.UI.XRTableCell FhDis;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell18;
        private DevExpress.XtraReports.UI.XRTableCell FhDaf;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell19;
        private DevExpress.XtraReports.UI.XRTableCell FhMotabaqy;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell20;
        private DevExpress.XtraReports.UI.XRLabel UserName;
        private DevExpress.XtraReports.UI.XRPanel xrPanel1;
        private DevExpress.XtraReports.UI.XRLabel NameReciptNo;
        private DevExpress.XtraReports.UI.XRLabel ReciptNo;
        private DevExpress.XtraReports.UI.XRLabel xrLabel7;
        private DevExpress.XtraReports.UI.XRLabel FhCode;
        private DevExpress.XtraReports.UI.XRLabel FhDate;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;
        private DevExpress.XtraReports.UI.XRLabel AccName;
        private DevExpress.XtraReports.UI.XRLabel PayType;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel LblComName;
        private DevExpress.XtraReports.UI.XRLabel ComActivite;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        /// <summary>
        /// Left cell of the third footer row. It is set by name in LoadInvoiceData with
        /// FormatCurrencyPair's text, which is empty when the two currencies match.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell PayType2;

        /// <summary>
        /// Builds the layout and then fills the header from company settings, so a fresh instance
        /// already shows the logo, company lines and current user before any invoice data is
        /// loaded.
        /// </summary>
        public FatoraReportA5GaneralEnglish()
        {
            InitializeComponent();
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
            LblComName.Text = ContactFormatter.GetCompanyName();                    // اسم الشركة
            ComActivite.Text = ContactFormatter.GetActivity();                      // نشاط
            LblAddress.Text = ContactFormatter.GetAddress();                        // العنوان -1
            // The user label reads "By: " followed by ContactFormatter.FormatName applied to the
            // current user's full name from AppSettings2.Default.
            UserName.Text = "By: " + ContactFormatter.FormatName(AppSettings2.Default.CurrUserFullName);
            LblPhone.Text = ContactFormatter.GetPhone();                            // الهاتف
        }

        /// <summary>
        /// ربط حقول التفاصيل بعمليات الحساب الصحيحة.
        /// يجب استدعاء هذه الدالة قبل CreateDocument حتى تحسب القيم بشكل صحيح.
        /// </summary>
        public void DataBainding()
        {
            // === حقول التفاصيل ===
            // الرقم التسلسلي
            BindDetailField(No, "RowNumber", true);

            // الصنف
            BindDetailField(FbItem, "NamE");

            // الكمية
            BindDetailField(FbQty, "PartQty");

            // سعر الوحدة
            BindDetailField(FbPrice, "PartPrice");

            // الخصم
            BindDetailField(FbDis, "PartDiscP");

            // الإجمالي
            BindDetailField(FbTotal, "NetPart");
        }

        /// <summary>
        /// ربط حقل بتعبير.
        /// إذا كان sumOnly=true يُضاف ملخص تراكمي.
        /// </summary>
        private static void BindDetailField(DevExpress.XtraReports.UI.XRControl c, string field, bool sumOnly = false)
        {
            // A null control is ignored, so callers can pass optional cells without checking them
            // first.
            if (c == null) return;
            // Clearing first means each call to DataBainding replaces the Text binding instead of
            // adding a second one.
            c.ExpressionBindings.Clear();
            // The expression is just the column name, evaluated on BeforePrint for each detail
            // row. This code does not check that the column exists in the DataTable.
            c.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding(
                "BeforePrint", "Text", field));
            // Only the serial cell passes sumOnly. The pattern match also skips, without error,
            // any control that is not a table cell.
            if (sumOnly && c is DevExpress.XtraReports.UI.XRTableCell tc)
            {
                // Because the running scope is Page, the new summary restarts at every page.
                tc.Summary = new DevExpress.XtraReports.UI.XRSummary
                {
                    Running = DevExpress.XtraReports.UI.SummaryRunning.Page
                };
                tc.TextAlignment = TextAlignment.MiddleCenter;
                // CanGrow false keeps the serial cell at the row height set in the designer.
                tc.CanGrow = false;
            }
        }

        /// <summary>
        /// تحميل بيانات الفاتورة وربط البيانات.
        /// </summary>
        public void LoadInvoiceData(DataTable invoiceItems, DateTime fhDate, string fhCode,
            string reciptNo, string accName,
            string accPhone, string accaddrees, string fhNote, string fhPayType, string fhType,
            decimal fhTotal, decimal fhDaf, decimal fhMotabaqy, decimal fhNet, decimal fhDis,
            decimal fhEdafy, decimal fhTax, long fhRef, string CurrName, string ZabonName,
            decimal fhTotalQty, string NumberWord,
            string baseCurrencyName = null, decimal? exchangeRate = null,
            decimal? fhNetBase = null, decimal? fhRemainingBase = null,
            decimal? fhExpenses = null, int? expensesBearerId = null,
            string documentCurrencySymbol = null,
            string journalEntryCode = null,
            string costCenterName = null,
            decimal? fhWithholding = null,
            decimal? withholdingPercent = null)
        {
            // Setting the DataTable first makes the Detail band repeat once per item row. The
            // table is not copied or validated here.
            DataSource = invoiceItems;

            // These values are worked out once and shared by every amount below, so each amount
            // uses the same currency name and suffix.
            string shownCurrency = ReportHelpers.ChooseCurrencyName(CurrName, baseCurrencyName, exchangeRate);
            string baseCurrency = ReportHelpers.TrimOrFallback(baseCurrencyName);
            string moneySuffix = ReportHelpers.ResolveCurrencySymbol(shownCurrency, documentCurrencySymbol);
            string accountName = ReportHelpers.TrimOrDefault(accName, ZabonName);
            // Built before any control is written because FhWordTotal and TxtWord both show this
            // same text.
            string wordTotal = GetWordTotal(NumberWord, fhNet, shownCurrency, moneySuffix);

            // Language.DatePrintingFormate supplies the format string for the date.
            FhDate.Text = fhDate.ToString(Language.DatePrintingFormate);
            FhCode.Text = fhCode ?? string.Empty;
            // A reference of 0 or below leaves the barcode empty rather than encoding "0".
            FhRef.Text = fhRef <= 0 ? string.Empty : fhRef.ToString();
            // LblJournalEntryCode receives whatever GetFhReferenceDisplayText chooses among the
            // journal entry, invoice reference and cost center.
            SetTextSafe("LblJournalEntryCode", GetFhReferenceDisplayText(fhRef, journalEntryCode, costCenterName));
            // A receipt number marks a return: it fills ReciptNo and sets the caption. A blank or
            // whitespace-only value clears both labels, leaving the panel's third column empty.
            if (string.IsNullOrWhiteSpace(reciptNo))
            {
                ReciptNo.Text = string.Empty;
                NameReciptNo.Text = string.Empty;
            }
            else
            {
                ReciptNo.Text = reciptNo.Trim();
                NameReciptNo.Text = "Return Invoice";
            }
            {
                // The header payment line joins the invoice type, payment method and currency. The
                // currency name first passes through ContactFormatter.TranslateCurrencyName.
                PayType.Text = "Payment Type: " + GetInvoicePaymentTypeText(fhType, fhPayType, ContactFormatter.TranslateCurrencyName(shownCurrency));
                // Name, phone and address are combined into a single label by
                // ContactFormatter.JoinContactParts.
                AccName.Text = ContactFormatter.JoinContactParts(accountName, accPhone, accaddrees);

                ///////////////تعبئة مبالغ الفاتورة
                FhDaf.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, shownCurrency, moneySuffix);             // الاضافي المجموع
                FhDis.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDis, shownCurrency, moneySuffix);             // التخفيس
                FhTotal.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTotal, shownCurrency, moneySuffix);         // الاجمالي
                FhMotabaqy.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhMotabaqy, shownCurrency, moneySuffix);   // المتبقي
                // These writes look controls up by name at run time. Any name no control carries
                // is skipped without error.
                SetTextSafe("FhNetTotal", ReportHelpers.FormatAmountWithLabelAndNote(fhNet, shownCurrency, moneySuffix));             // الاجمالي نهائي
                SetTextSafe("FhCoponis", ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, shownCurrency, moneySuffix));            // الكوبونات
                SetTextSafe("FhTax", ReportHelpers.FormatAmountWithLabelAndNote(fhTax, shownCurrency, moneySuffix));                  // الضرائب
                SetTextSafe("FhRemaining", "متبقي");                       // المتبقي
                // A null withholding amount is treated as 0, both for the printed text and for the
                // visibility call below.
                decimal fhWithholdingValue = fhWithholding ?? 0;
                SetTextSafe("FhWithholding", ReportHelpers.FormatAmountWithLabelAndNote(fhWithholdingValue, shownCurrency, moneySuffix)); // الخصم الضريبي
                // ReportHelpers.AppendFormattedAmount builds the label from the fixed caption and
                // the optional percentage.
                SetTextSafe("LblWithholding", ReportHelpers.AppendFormattedAmount("WHT (1%) @base:", withholdingPercent));
                // ReportHelpers.SetControlsVisible decides the row's visibility from the
                // withholding amount, matching the row by its Name string.
                ReportHelpers.SetControlsVisible(this, fhWithholdingValue, new string[] { "xrTableRowWithholding" });
                // The quantity total uses invariant formatting and carries no currency.
                SetTextSafe("FhTotalQty", ReportHelpers.FormatAmountInvariant(fhTotalQty));

                SetTextSafe("FhWordTotal", wordTotal);                 // الاجمالي كلمات
                SetTextSafe("TxtWord", wordTotal);                     // الاجمالي كلمات

                SetTextSafe("FhCurrName", ZabonName ?? string.Empty);
                SetTextSafe("lblTelephone", accPhone ?? string.Empty);
                SetTextSafe("FhAccAddress", accaddrees ?? string.Empty);
                // For credit invoices the payment-method text is blank, consistent with the header
                // line built by GetInvoicePaymentTypeText.
                SetTextSafe("FhTxtPay", IsCreditPayment(fhType, fhPayType) ? string.Empty : TranslatePaymentType(fhPayType)); // طريقة الدفع

                SetTextSafe("PayType2", FormatCurrencyPair(shownCurrency, baseCurrency, exchangeRate));
                SetTextSafe("lblCreditInfo", TranslatePaymentType(fhType));
                SetTextSafe("FhNote", fhNote ?? string.Empty);
                SetTextSafe("FhAccountName", accountName);

                // An empty or whitespace note hides LblNote entirely. Otherwise the trimmed note
                // is prefixed with Language.ReportNote.
                if (string.IsNullOrWhiteSpace(fhNote))
                {
                   LblNote.Text = string.Empty;
                   LblNote.Visible = false;
                }
                else
                {
                    LblNote.Text = Language.ReportNote + fhNote.Trim();
                    LblNote.Visible = true;
                }

                // Base-currency figures need both base amounts and a shown currency that differs
                // from the base, ignoring case. For example, shown "USD" and base "usd" count as
                // the same, so the three base fields are blanked.
                bool showBaseCurrency = fhNetBase.HasValue && fhRemainingBase.HasValue &&
                    !string.Equals(shownCurrency, baseCurrency, StringComparison.OrdinalIgnoreCase);
                // The rate also needs an exchangeRate value. The .Value reads on the next lines
                // are reached only when showBaseCurrency has already confirmed HasValue.
                SetTextSafe("FhExchangeRate", showBaseCurrency && exchangeRate.HasValue ? ReportHelpers.FormatAmountNumeric(exchangeRate.Value) : string.Empty);
                SetTextSafe("FhNetBase", showBaseCurrency ? ReportHelpers.FormatAmountWithLabelAndNote(fhNetBase.Value, baseCurrency, null) : string.Empty);
                SetTextSafe("FhRemainingBase", showBaseCurrency ? ReportHelpers.FormatAmountWithLabelAndNote(fhRemainingBase.Value, baseCurrency, null) : string.Empty);
            };

            // ربط حقول الجدول
            DataBainding();
        }

        /// <summary>
        /// Prefers the caller's number-in-words text after stripping a leading caption or currency.
        /// If nothing remains, it falls back to Language.TotalTitle plus the formatted net amount,
        /// so a missing word total still shows the net figure.
        /// </summary>
        private static string GetWordTotal(string numberWord, decimal fhNet, string currencyName, string moneySuffix)
        {
            string cleanedWordTotal = RemoveRepeatedCurrencyFromWordTotal(numberWord);
            if (!string.IsNullOrWhiteSpace(cleanedWordTotal))
            {
                return "Amount in words: " + cleanedWordTotal;
            }

            return Language.TotalTitle + ReportHelpers.FormatAmountWithLabelAndNote(fhNet, currencyName, moneySuffix);
        }

        private static string RemoveRepeatedCurrencyFromWordTotal(string numberWord)
        {
            // Null, empty or whitespace input returns empty, which makes GetWordTotal use its
            // numeric fallback.
            if (string.IsNullOrWhiteSpace(numberWord))
            {
                return string.Empty;
            }

            string text = numberWord.Trim();
            // Prefixes are tested in array order, ignoring case. Because of the break, only the
            // first one that matches is removed.
            string[] repeatedCurrencyStarts =
            {
                "Total Text: ", "Text Total: ", "Dinars ", "Dollar ",
                "Yemeni Riyals ", "Exchange Dollar "
            };

            foreach (string start in repeatedCurrencyStarts)
            {
                if (text.StartsWith(start, StringComparison.OrdinalIgnoreCase))
                {
                    // Worked example: "Dinars / Five hundred" matches "Dinars " and leaves "/ Five
                    // hundred". The slash check below then reduces it to "Five hundred".
                    text = text.Substring(start.Length).Trim();
                    if (text.StartsWith("/"))
                    {
                        text = text.Substring(1).Trim();
                    }
                    break;
                }
            }

            // When no prefix matches, the trimmed input comes back unchanged.
            return text;
        }

        /// <summary>
        /// Returns text only when both currencies are present and differ, ignoring case. Example:
        /// shown "USD", base "EUR" and rate 1.1 give "Base Currency: EUR | Exchange Rate: "
        /// followed by ReportHelpers.FormatAmountNumeric(1.1).
        /// </summary>
        private static string FormatCurrencyPair(string shownCurrency, string baseCurrency, decimal? exchangeRate)
        {
            if (string.IsNullOrWhiteSpace(shownCurrency) || string.IsNullOrWhiteSpace(baseCurrency) ||
                string.Equals(shownCurrency, baseCurrency, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            string text = "Base Currency: " + baseCurrency;
            // A missing, zero or negative rate drops the rate part, leaving just "Base Currency:
            // EUR".
            if (exchangeRate.HasValue && exchangeRate.Value > 0)
            {
                text = text + " | Exchange Rate: " + ReportHelpers.FormatAmountNumeric(exchangeRate.Value);
            }

            return text;
        }

        /// <summary>
        /// A non-blank journalEntryCode wins, then a positive fhRef, else empty. A non-blank cost
        /// center goes in front, joined by Language.Jmahpars when both parts exist. Example: code "
        /// JE-7 " and cost center "Main" give "Cost Center: Main" + Language.Jmahpars + "Journal
        /// Entry: JE-7".
        /// </summary>
        private static string GetFhReferenceDisplayText(long fhRef, string journalEntryCode, string costCenterName)
        {
            string jeText = !string.IsNullOrWhiteSpace(journalEntryCode)
                ? "Journal Entry: " + journalEntryCode.Trim()
                : (fhRef > 0 ? "Invoice Reference: " + fhRef.ToString() : string.Empty);

            // A null cost center becomes empty before trimming, so the whitespace check treats
            // null and blank text alike.
            string ccText = (costCenterName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ccText))
            {
                return jeText;
            }

            if (!string.IsNullOrWhiteSpace(jeText))
            {
                return "Cost Center: " + ccText + Language.Jmahpars + jeText;
            }

            return "Cost Center: " + ccText;
        }

        /// <summary>
        /// Joins up to three parts with " - ", skipping blank ones: the type label, the payment
        /// method, and "Currency: " plus the currency. Example: fhPayType containing "SALE CREDIT"
        /// with currency "USD" gives "Credit payment - Currency: USD", because credit suppresses
        /// the payment-method part.
        /// </summary>
        private static string GetInvoicePaymentTypeText(string fhType, string fhPayType, string currencyText)
        {
            // The credit label takes precedence. The invoice type is translated only when no
            // credit keyword is found.
            string typeText = GetCreditPaymentLabel(fhType, fhPayType);
            if (string.IsNullOrWhiteSpace(typeText))
            {
                typeText = TranslatePaymentType(fhType);
            }

            string payText = IsCreditPayment(fhType, fhPayType) ? string.Empty : TranslatePaymentType(fhPayType);
            string result = string.Empty;
            if (!string.IsNullOrWhiteSpace(typeText))
            {
                result = typeText;
            }

            if (!string.IsNullOrWhiteSpace(payText))
            {
                result = result + (result.Length > 0 ? " - " : string.Empty) + payText;
            }

            if (!string.IsNullOrWhiteSpace(currencyText))
            {
                result = result + (result.Length > 0 ? " - " : string.Empty) + "Currency: " + currencyText;
            }

            return result;
        }

        /// <summary>
        /// fhType and fhPayType are joined with "|", so a keyword in either one counts. Nulls
        /// become empty and matching ignores case. The five keywords match those in
        /// GetCreditPaymentLabel, so a true result here always gets a non-empty label there; keep
        /// the two lists in step.
        /// </summary>
        private static bool IsCreditPayment(string fhType, string fhPayType)
        {
            string text = ((fhType ?? string.Empty) + "|" + (fhPayType ?? string.Empty)).Trim();
            return text.IndexOf(Language.PayTypeCredit, StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("No Payment; Sale on Credit", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("SALE CREDIT", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Credit payment", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("PAY_TYPE_CREDIT", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The first group is checked first, so text containing both "No Payment; Sale on Credit"
        /// and "SALE CREDIT" is labelled "No Payment; Sale on Credit".
        /// </summary>
        private static string GetCreditPaymentLabel(string fhType, string fhPayType)
        {
            string text = ((fhType ?? string.Empty) + "|" + (fhPayType ?? string.Empty)).Trim();
            if (text.IndexOf(Language.PayTypeCredit, StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("No Payment; Sale on Credit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "No Payment; Sale on Credit";
            }

            if (text.IndexOf("SALE CREDIT", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Credit payment", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("PAY_TYPE_CREDIT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Credit payment";
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the first keyword found, checked top to bottom, to a fixed English phrase. Unlike
        /// the credit checks, Contains here is ordinal and case-sensitive, so lower-case "sale
        /// credit" is not mapped. Unmatched text is returned trimmed.
        /// </summary>
        private static string TranslatePaymentType(string paymentType)
        {
            if (string.IsNullOrWhiteSpace(paymentType)) return string.Empty;

            string text = paymentType.Trim();

            if (text.Contains(Language.PayTypeCredit)) return "No Payment; Sale on Credit";
            if (text.Contains("SALE CREDIT")) return "Credit payment";
            if (text.Contains(Language.PayTypeCash)) return "Cash payment to the safe";
            if (text.Contains(Language.PayTypeVisa)) return "Visa payment to the safe";
            if (text.Contains(Language.Khdmh)) return "Cash payment to service";
            if (text.Contains(Language.Check)) return "Check payment to the safe";
            // Either Language.Amnh or the literal "Deposit" maps to the deposit phrase.
            if (text.Contains(Language.Amnh) || text.Contains("Deposit")) return "Deposit payment to the safe";
            if (text.Contains(Language.Eftrad)) return "Fake invoice payment";

            return text;
        }

        /// <summary>
        /// FindControl searches nested controls because its second argument is true. A null value
        /// prints as empty text.
        /// </summary>
        private void SetTextSafe(string controlName, string value)
        {
            DevExpress.XtraReports.UI.XRControl control = FindControl(controlName, true) as DevExpress.XtraReports.UI.XRControl;
            if (control != null)
            {
                control.Text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Disposes the designer container before letting the base report release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code
        /// <summary>
        /// Sets up an A5 landscape page of 827 by 583, with margin band heights equal to the top
        /// and bottom Margins. The footer table stacks total, discount, extra, withholding and
        /// balance rows. The page header repeats the column titles above each page of details.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraPrinting.BarCode.Code128Generator code128Generator1 = new DevExpress.XtraPrinting.BarCode.Code128Generator();
            DevExpress.XtraReports.UI.XRSummary xrSummary13 = new DevExpress.XtraReports.UI.XRSummary();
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
            this.No = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbQty = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbDis = new DevExpress.XtraReports.UI.XRTableCell();
            this.FbTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.LblComName = new DevExpress.XtraReports.UI.XRLabel();
            this.ComActivite = new DevExpress.XtraReports.UI.XRLabel();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.xrPanel1 = new DevExpress.XtraReports.UI.XRPanel();
            this.xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            this.FhDate = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel7 = new DevExpress.XtraReports.UI.XRLabel();
            this.FhCode = new DevExpress.XtraReports.UI.XRLabel();
            this.NameReciptNo = new DevExpress.XtraReports.UI.XRLabel();
            this.ReciptNo = new DevExpress.XtraReports.UI.XRLabel();
            this.AccName = new DevExpress.XtraReports.UI.XRLabel();
            this.PayType = new DevExpress.XtraReports.UI.XRLabel();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.LblJournalEntryCode = new DevExpress.XtraReports.UI.XRLabel();
            this.xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            this.TxtWord = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell17 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow5 = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableCell2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell18 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhDis = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow6 = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableRowWithholding = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableCellWithholdingPad = new DevExpress.XtraReports.UI.XRTableCell();
            this.LblWithholding = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhWithholding = new DevExpress.XtraReports.UI.XRTableCell();
            this.PayType2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell19 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhDaf = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell20 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhMotabaqy = new DevExpress.XtraReports.UI.XRTableCell();
            this.PageHeader = new DevExpress.XtraReports.UI.PageHeaderBand();
            this.xrTable2 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.xrTableCell1 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell8 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell5 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell9 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell10 = new DevExpress.XtraReports.UI.XRTableCell();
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
            this.BottomMargin.HeightF = 101.7487F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // xrLabel3
            // 
            this.xrLabel3.Font = new DevExpress.Drawing.DXFont("Segoe UI", 10F);
            this.xrLabel3.ForeColor = System.Drawing.Color.DimGray;
            this.xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(19.32566F, 42.53101F);
            this.xrLabel3.Multiline = true;
            this.xrLabel3.Name = "xrLabel3";
            this.xrLabel3.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 2, 0, 0, 100F);
            this.xrLabel3.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel3.SizeF = new System.Drawing.SizeF(210F, 26.125F);
            this.xrLabel3.StylePriority.UseFont = false;
            this.xrLabel3.StylePriority.UseForeColor = false;
            this.xrLabel3.StylePriority.UsePadding = false;
            this.xrLabel3.StylePriority.UseTextAlignment = false;
            this.xrLabel3.Text = "Authorized signature";
            this.xrLabel3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // UserName
            // 
            this.UserName.Font = new DevExpress.Drawing.DXFont("Segoe UI", 10F);
            this.UserName.ForeColor = System.Drawing.Color.DimGray;
            this.UserName.LocationFloat = new DevExpress.Utils.PointFloat(577.3298F, 42.53101F);
            this.UserName.Multiline = true;
            this.UserName.Name = "UserName";
            this.UserName.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.UserName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.UserName.SizeF = new System.Drawing.SizeF(179.3234F, 26.125F);
            this.UserName.StylePriority.UseFont = false;
            this.UserName.StylePriority.UseForeColor = false;
            this.UserName.StylePriority.UsePadding = false;
            this.UserName.StylePriority.UseTextAlignment = false;
            this.UserName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblNote
            // 
            this.LblNote.Font = new DevExpress.Drawing.DXFont("Segoe UI", 12F);
            this.LblNote.ForeColor = System.Drawing.Color.Chocolate;
            this.LblNote.LocationFloat = new DevExpress.Utils.PointFloat(19.32567F, 0F);
            this.LblNote.Multiline = true;
            this.LblNote.Name = "LblNote";
            this.LblNote.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.LblNote.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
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
            this.FhRef.Symbology = code128Generator1;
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
            this.TbDetails.Font = new DevExpress.Drawing.DXFont("Arial", 10F);
            this.TbDetails.ForeColor = System.Drawing.Color.Black;
            this.TbDetails.LocationFloat = new DevExpress.Utils.PointFloat(19.32566F, 0F);
            this.TbDetails.Name = "TbDetails";
            this.TbDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 4, 0, 0, 100F);
            this.TbDetails.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.TbDetails.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow1});
            this.TbDetails.SizeF = new System.Drawing.SizeF(738.3693F, 34.375F);
            this.TbDetails.StylePriority.UseBorderColor = false;
            this.TbDetails.StylePriority.UseBorders = false;
            this.TbDetails.StylePriority.UseFont = false;
            this.TbDetails.StylePriority.UseForeColor = false;
            this.TbDetails.StylePriority.UsePadding = false;
            this.TbDetails.StylePriority.UseTextAlignment = false;
            this.TbDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrTableRow1
            // 
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.No,
            this.FbItem,
            this.FbPrice,
            this.FbQty,
            this.FbDis,
            this.FbTotal});
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;
            // 
            // No
            // 
            this.No.Multiline = true;
            this.No.Name = "No";
            xrSummary13.Running = DevExpress.XtraReports.UI.SummaryRunning.Page;
            this.No.Summary = xrSummary13;
            this.No.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.No.Weight = 0.45494132401162557D;
            // 
            // FbItem
            // 
            this.FbItem.Font = new DevExpress.Drawing.DXFont("Segoe UI", 11F);
            this.FbItem.Multiline = true;
            this.FbItem.Name = "FbItem";
            this.FbItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.FbItem.StylePriority.UseFont = false;
            this.FbItem.StylePriority.UsePadding = false;
            this.FbItem.StylePriority.UseTextAlignment = false;
            this.FbItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FbItem.Weight = 3.107589568688133D;
            // 
            // FbPrice
            // 
            this.FbPrice.Multiline = true;
            this.FbPrice.Name = "FbPrice";
            this.FbPrice.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbPrice.Weight = 0.8301784620881947D;
            // 
            // FbQty
            // 
            this.FbQty.Multiline = true;
            this.FbQty.Name = "FbQty";
            this.FbQty.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbQty.Weight = 0.6509475705005637D;
            // 
            // FbDis
            // 
            this.FbDis.Multiline = true;
            this.FbDis.Name = "FbDis";
            this.FbDis.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbDis.Weight = 0.8279636630331297D;
            // 
            // FbTotal
            // 
            this.FbTotal.Multiline = true;
            this.FbTotal.Name = "FbTotal";
            this.FbTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.FbTotal.Weight = 1.1283798756430088D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Solid;
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblAddress,
            this.LblPhone,
            this.LblComName,
            this.ComActivite,
            this.PicLogo,
            this.xrPanel1,
            this.AccName,
            this.PayType});
            this.ReportHeader.HeightF = 287.4541F;
            this.ReportHeader.Name = "ReportHeader";
            this.ReportHeader.StylePriority.UseBorderDashStyle = false;
            // 
            // LblAddress
            // 
            this.LblAddress.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblAddress.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(19.3256F, 40.21001F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = "LblAddress";
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblAddress.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblAddress.SizeF = new System.Drawing.SizeF(480F, 28.20999F);
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UseForeColor = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblPhone
            // 
            this.LblPhone.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblPhone.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(19.3256F, 70.42F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = "LblPhone";
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblPhone.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblPhone.SizeF = new System.Drawing.SizeF(480F, 28.21001F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UseForeColor = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblComName
            // 
            this.LblComName.Font = new DevExpress.Drawing.DXFont("Arial", 16F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblComName.ForeColor = System.Drawing.Color.Black;
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(18.28498F, 10.00001F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = "LblComName";
            this.LblComName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.LblComName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblComName.SizeF = new System.Drawing.SizeF(480F, 28.21F);
            this.LblComName.StylePriority.UseFont = false;
            this.LblComName.StylePriority.UseForeColor = false;
            this.LblComName.StylePriority.UsePadding = false;
            this.LblComName.Text = "Galvevio Company";
            this.LblComName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // ComActivite
            // 
            this.ComActivite.AutoWidth = false;
            this.ComActivite.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.ComActivite.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.ComActivite.LocationFloat = new DevExpress.Utils.PointFloat(19.3256F, 100.63F);
            this.ComActivite.Multiline = true;
            this.ComActivite.Name = "ComActivite";
            this.ComActivite.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 10, 0, 0, 100F);
            this.ComActivite.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.ComActivite.SizeF = new System.Drawing.SizeF(480F, 28.21001F);
            this.ComActivite.StylePriority.UseFont = false;
            this.ComActivite.StylePriority.UseForeColor = false;
            this.ComActivite.StylePriority.UsePadding = false;
            this.ComActivite.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // PicLogo
            // 
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(577.0022F, 10.00001F);
            this.PicLogo.Name = "PicLogo";
            this.PicLogo.SizeF = new System.Drawing.SizeF(179.3234F, 118.84F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // xrPanel1
            // 
            this.xrPanel1.BackColor = System.Drawing.Color.FromArgb(243,243,242);
            this.xrPanel1.BorderColor = System.Drawing.Color.DarkGray;
            this.xrPanel1.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.xrPanel1.BorderWidth = 2F;
            this.xrPanel1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel4,
            this.FhDate,
            this.xrLabel7,
            this.FhCode,
            this.NameReciptNo,
            this.ReciptNo});
            this.xrPanel1.LocationFloat = new DevExpress.Utils.PointFloat(19.32567F, 195.3904F);
            this.xrPanel1.Name = "xrPanel1";
            this.xrPanel1.SizeF = new System.Drawing.SizeF(738.3692F, 80.78703F);
            this.xrPanel1.StylePriority.UseBackColor = false;
            this.xrPanel1.StylePriority.UseBorderColor = false;
            this.xrPanel1.StylePriority.UseBorders = false;
            this.xrPanel1.StylePriority.UseBorderWidth = false;
            // 
            // xrLabel4
            // 
            this.xrLabel4.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel4.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(14.00001F, 4F);
            this.xrLabel4.Multiline = true;
            this.xrLabel4.Name = "xrLabel4";
            this.xrLabel4.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.xrLabel4.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel4.SizeF = new System.Drawing.SizeF(191.1759F, 37.74974F);
            this.xrLabel4.StylePriority.UseFont = false;
            this.xrLabel4.StylePriority.UseForeColor = false;
            this.xrLabel4.StylePriority.UsePadding = false;
            this.xrLabel4.StylePriority.UseTextAlignment = false;
            this.xrLabel4.Text = "Date";
            this.xrLabel4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // FhDate
            // 
            this.FhDate.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.FhDate.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.FhDate.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FhDate.LocationFloat = new DevExpress.Utils.PointFloat(14.00001F, 41.74974F);
            this.FhDate.Multiline = true;
            this.FhDate.Name = "FhDate";
            this.FhDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.FhDate.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.FhDate.SizeF = new System.Drawing.SizeF(274.512F, 27.03702F);
            this.FhDate.StylePriority.UseBorders = false;
            this.FhDate.StylePriority.UseFont = false;
            this.FhDate.StylePriority.UseForeColor = false;
            this.FhDate.StylePriority.UsePadding = false;
            this.FhDate.StylePriority.UseTextAlignment = false;
            this.FhDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLabel7
            // 
            this.xrLabel7.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel7.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.xrLabel7.LocationFloat = new DevExpress.Utils.PointFloat(315.3672F, 4F);
            this.xrLabel7.Multiline = true;
            this.xrLabel7.Name = "xrLabel7";
            this.xrLabel7.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.xrLabel7.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel7.SizeF = new System.Drawing.SizeF(191.1759F, 37.74974F);
            this.xrLabel7.StylePriority.UseFont = false;
            this.xrLabel7.StylePriority.UseForeColor = false;
            this.xrLabel7.StylePriority.UsePadding = false;
            this.xrLabel7.StylePriority.UseTextAlignment = false;
            this.xrLabel7.Text = "Invoice Number";
            this.xrLabel7.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // FhCode
            // 
            this.FhCode.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.FhCode.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FhCode.LocationFloat = new DevExpress.Utils.PointFloat(315.3672F, 41.74974F);
            this.FhCode.Multiline = true;
            this.FhCode.Name = "FhCode";
            this.FhCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.FhCode.SizeF = new System.Drawing.SizeF(191.1759F, 27.03702F);
            this.FhCode.StylePriority.UseFont = false;
            this.FhCode.StylePriority.UseForeColor = false;
            this.FhCode.StylePriority.UseTextAlignment = false;
            this.FhCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // NameReciptNo
            // 
            this.NameReciptNo.Font = new DevExpress.Drawing.DXFont("Arial", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.NameReciptNo.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.NameReciptNo.LocationFloat = new DevExpress.Utils.PointFloat(537.1934F, 4.000015F);
            this.NameReciptNo.Multiline = true;
            this.NameReciptNo.Name = "NameReciptNo";
            this.NameReciptNo.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.NameReciptNo.SizeF = new System.Drawing.SizeF(191.1759F, 37.74974F);
            this.NameReciptNo.StylePriority.UseFont = false;
            this.NameReciptNo.StylePriority.UseForeColor = false;
            this.NameReciptNo.StylePriority.UseTextAlignment = false;
            this.NameReciptNo.Text = "Return Invoice";
            this.NameReciptNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // ReciptNo
            // 
            this.ReciptNo.Font = new DevExpress.Drawing.DXFont("Arial", 12F);
            this.ReciptNo.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.ReciptNo.LocationFloat = new DevExpress.Utils.PointFloat(537.1934F, 41.74974F);
            this.ReciptNo.Multiline = true;
            this.ReciptNo.Name = "ReciptNo";
            this.ReciptNo.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.ReciptNo.SizeF = new System.Drawing.SizeF(191.1759F, 27.03702F);
            this.ReciptNo.StylePriority.UseFont = false;
            this.ReciptNo.StylePriority.UseForeColor = false;
            this.ReciptNo.StylePriority.UseTextAlignment = false;
            this.ReciptNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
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
            this.AccName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.AccName.SizeF = new System.Drawing.SizeF(376.3347F, 37.58333F);
            this.AccName.StylePriority.UseFont = false;
            this.AccName.StylePriority.UseForeColor = false;
            this.AccName.StylePriority.UsePadding = false;
            this.AccName.StylePriority.UseTextAlignment = false;
            this.AccName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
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
            this.PayType.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.PayType.SizeF = new System.Drawing.SizeF(362.0345F, 37.58333F);
            this.PayType.StylePriority.UseFont = false;
            this.PayType.StylePriority.UseForeColor = false;
            this.PayType.StylePriority.UsePadding = false;
            this.PayType.StylePriority.UseTextAlignment = false;
            this.PayType.Text = "PayType";
            this.PayType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // ReportFooter
            // 
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblJournalEntryCode,
            this.xrTable1});
            this.ReportFooter.HeightF = 184.0708F;
            this.ReportFooter.Name = "ReportFooter";
            // 
            // LblJournalEntryCode
            // 
            this.LblJournalEntryCode.Font = new DevExpress.Drawing.DXFont("Arial", 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblJournalEntryCode.ForeColor = System.Drawing.Color.DimGray;
            this.LblJournalEntryCode.LocationFloat = new DevExpress.Utils.PointFloat(19.3256F, 158.0708F);
            this.LblJournalEntryCode.Multiline = true;
            this.LblJournalEntryCode.Name = "LblJournalEntryCode";
            this.LblJournalEntryCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblJournalEntryCode.SizeF = new System.Drawing.SizeF(737F, 22F);
            this.LblJournalEntryCode.StylePriority.UseFont = false;
            this.LblJournalEntryCode.StylePriority.UseForeColor = false;
            this.LblJournalEntryCode.StylePriority.UseTextAlignment = false;
            this.LblJournalEntryCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrTable1
            // 
            this.xrTable1.ForeColor = System.Drawing.Color.Black;
            this.xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(19.32562F, 0F);
            this.xrTable1.Name = "xrTable1";
            this.xrTable1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow4,
            this.xrTableRow5,
            this.xrTableRow6,
            this.xrTableRowWithholding,
            this.xrTableRow3});
            this.xrTable1.SizeF = new System.Drawing.SizeF(737.3276F, 120.8333F);
            this.xrTable1.StylePriority.UseForeColor = false;
            // 
            // xrTableRow4
            // 
            this.xrTableRow4.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.TxtWord,
            this.xrTableCell17,
            this.FhTotal});
            this.xrTableRow4.Name = "xrTableRow4";
            this.xrTableRow4.Weight = 1D;
            // 
            // TxtWord
            // 
            this.TxtWord.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.TxtWord.Borders = DevExpress.XtraPrinting.BorderSide.Top;
            this.TxtWord.BorderWidth = 2F;
            this.TxtWord.Font = new DevExpress.Drawing.DXFont("Tahoma", 12F);
            this.TxtWord.ForeColor = System.Drawing.Color.Red;
            this.TxtWord.Multiline = true;
            this.TxtWord.Name = "TxtWord";
            this.TxtWord.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.TxtWord.StylePriority.UseBorderColor = false;
            this.TxtWord.StylePriority.UseBorders = false;
            this.TxtWord.StylePriority.UseBorderWidth = false;
            this.TxtWord.StylePriority.UseFont = false;
            this.TxtWord.StylePriority.UseForeColor = false;
            this.TxtWord.StylePriority.UsePadding = false;
            this.TxtWord.StylePriority.UseTextAlignment = false;
            this.TxtWord.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtWord.Weight = 76.16409476635906D;
            // 
            // xrTableCell17
            // 
            this.xrTableCell17.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell17.Borders = DevExpress.XtraPrinting.BorderSide.Top;
            this.xrTableCell17.BorderWidth = 2F;
            this.xrTableCell17.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell17.ForeColor = System.Drawing.Color.Black;
            this.xrTableCell17.Multiline = true;
            this.xrTableCell17.Name = "xrTableCell17";
            this.xrTableCell17.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 0, 0, 0, 100F);
            this.xrTableCell17.StylePriority.UseBorderColor = false;
            this.xrTableCell17.StylePriority.UseBorders = false;
            this.xrTableCell17.StylePriority.UseBorderWidth = false;
            this.xrTableCell17.StylePriority.UseFont = false;
            this.xrTableCell17.StylePriority.UseForeColor = false;
            this.xrTableCell17.StylePriority.UsePadding = false;
            this.xrTableCell17.StylePriority.UseTextAlignment = false;
            this.xrTableCell17.Text = "Total";
            this.xrTableCell17.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell17.Weight = 13.941601011818173D;
            // 
            // FhTotal
            // 
            this.FhTotal.BorderColor = System.Drawing.SystemColors.HotTrack;
            this.FhTotal.Borders = DevExpress.XtraPrinting.BorderSide.Top;
            this.FhTotal.BorderWidth = 2F;
            this.FhTotal.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhTotal.ForeColor = System.Drawing.Color.Black;
            this.FhTotal.Multiline = true;
            this.FhTotal.Name = "FhTotal";
            this.FhTotal.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 8, 0, 0, 100F);
            this.FhTotal.StylePriority.UseBorderColor = false;
            this.FhTotal.StylePriority.UseBorders = false;
            this.FhTotal.StylePriority.UseBorderWidth = false;
            this.FhTotal.StylePriority.UseFont = false;
            this.FhTotal.StylePriority.UseForeColor = false;
            this.FhTotal.StylePriority.UsePadding = false;
            this.FhTotal.StylePriority.UseTextAlignment = false;
            this.FhTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhTotal.Weight = 35.01895553295347D;
            // 
            // xrTableRow5
            // 
            this.xrTableRow5.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.xrTableCell2,
            this.xrTableCell18,
            this.FhDis});
            this.xrTableRow5.Name = "xrTableRow5";
            this.xrTableRow5.Weight = 1D;
            // 
            // xrTableCell2
            // 
            this.xrTableCell2.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.xrTableCell2.Multiline = true;
            this.xrTableCell2.Name = "xrTableCell2";
            this.xrTableCell2.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.xrTableCell2.StylePriority.UseFont = false;
            this.xrTableCell2.StylePriority.UsePadding = false;
            this.xrTableCell2.StylePriority.UseTextAlignment = false;
            this.xrTableCell2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell2.Weight = 113.03766441043976D;
            // 
            // xrTableCell18
            // 
            this.xrTableCell18.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell18.Multiline = true;
            this.xrTableCell18.Name = "xrTableCell18";
            this.xrTableCell18.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 0, 0, 0, 100F);
            this.xrTableCell18.StylePriority.UseFont = false;
            this.xrTableCell18.StylePriority.UsePadding = false;
            this.xrTableCell18.StylePriority.UseTextAlignment = false;
            this.xrTableCell18.Text = "Discount";
            this.xrTableCell18.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell18.Weight = 20.691209073631683D;
            // 
            // FhDis
            // 
            this.FhDis.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDis.Multiline = true;
            this.FhDis.Name = "FhDis";
            this.FhDis.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 8, 0, 0, 100F);
            this.FhDis.StylePriority.UseFont = false;
            this.FhDis.StylePriority.UsePadding = false;
            this.FhDis.StylePriority.UseTextAlignment = false;
            this.FhDis.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhDis.Weight = 51.9727808086914D;
            // 
            // xrTableRow6
            // 
            this.xrTableRow6.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.PayType2,
            this.xrTableCell19,
            this.FhDaf});
            this.xrTableRow6.Name = "xrTableRow6";
            this.xrTableRow6.Weight = 1D;
            // 
            // PayType2
            // 
            this.PayType2.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.PayType2.Multiline = true;
            this.PayType2.Name = "PayType2";
            this.PayType2.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.PayType2.StylePriority.UseFont = false;
            this.PayType2.StylePriority.UsePadding = false;
            this.PayType2.StylePriority.UseTextAlignment = false;
            this.PayType2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.PayType2.Weight = 113.03766441043976D;
            // 
            // xrTableCell19
            // 
            this.xrTableCell19.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell19.Multiline = true;
            this.xrTableCell19.Name = "xrTableCell19";
            this.xrTableCell19.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 0, 0, 0, 100F);
            this.xrTableCell19.StylePriority.UseFont = false;
            this.xrTableCell19.StylePriority.UsePadding = false;
            this.xrTableCell19.StylePriority.UseTextAlignment = false;
            this.xrTableCell19.Text = "Extra :";
            this.xrTableCell19.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell19.Weight = 20.691209073631683D;
            // 
            // FhDaf
            // 
            this.FhDaf.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDaf.Multiline = true;
            this.FhDaf.Name = "FhDaf";
            this.FhDaf.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 8, 0, 0, 100F);
            this.FhDaf.StylePriority.UseFont = false;
            this.FhDaf.StylePriority.UsePadding = false;
            this.FhDaf.StylePriority.UseTextAlignment = false;
            this.FhDaf.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhDaf.Weight = 51.9727808086914D;
            // 
            // xrTableRowWithholding
            // 
            this.xrTableRowWithholding.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.xrTableCellWithholdingPad,
            this.LblWithholding,
            this.FhWithholding});
            this.xrTableRowWithholding.Name = "xrTableRowWithholding";
            this.xrTableRowWithholding.Weight = 1D;
            // 
            // xrTableCellWithholdingPad
            // 
            this.xrTableCellWithholdingPad.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.xrTableCellWithholdingPad.Multiline = true;
            this.xrTableCellWithholdingPad.Name = "xrTableCellWithholdingPad";
            this.xrTableCellWithholdingPad.Padding = new DevExpress.XtraPrinting.PaddingInfo(15, 0, 0, 0, 100F);
            this.xrTableCellWithholdingPad.StylePriority.UseFont = false;
            this.xrTableCellWithholdingPad.StylePriority.UsePadding = false;
            this.xrTableCellWithholdingPad.StylePriority.UseTextAlignment = false;
            this.xrTableCellWithholdingPad.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCellWithholdingPad.Weight = 73.72887348407144D;
            // 
            // LblWithholding
            // 
            this.LblWithholding.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblWithholding.Multiline = true;
            this.LblWithholding.Name = "LblWithholding";
            this.LblWithholding.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 0, 0, 0, 100F);
            this.LblWithholding.StylePriority.UseFont = false;
            this.LblWithholding.StylePriority.UsePadding = false;
            this.LblWithholding.StylePriority.UseTextAlignment = false;
            this.LblWithholding.Text = "WHT (1%) @base:";
            this.LblWithholding.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.LblWithholding.Weight = 60D;
            // 
            // FhWithholding
            // 
            this.FhWithholding.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhWithholding.Multiline = true;
            this.FhWithholding.Name = "FhWithholding";
            this.FhWithholding.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 8, 0, 0, 100F);
            this.FhWithholding.StylePriority.UseFont = false;
            this.FhWithholding.StylePriority.UsePadding = false;
            this.FhWithholding.StylePriority.UseTextAlignment = false;
            this.FhWithholding.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhWithholding.Weight = 51.9727808086914D;
            // 
            // xrTableRow3
            // 
            this.xrTableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.xrTableCell3,
            this.xrTableCell20,
            this.FhMotabaqy});
            this.xrTableRow3.Name = "xrTableRow3";
            this.xrTableRow3.Weight = 1D;
            // 
            // xrTableCell3
            // 
            this.xrTableCell3.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.xrTableCell3.Multiline = true;
            this.xrTableCell3.Name = "xrTableCell3";
            this.xrTableCell3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.xrTableCell3.StylePriority.UseFont = false;
            this.xrTableCell3.StylePriority.UsePadding = false;
            this.xrTableCell3.StylePriority.UseTextAlignment = false;
            this.xrTableCell3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell3.Weight = 113.03766441043976D;
            // 
            // xrTableCell20
            // 
            this.xrTableCell20.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell20.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell20.ForeColor = System.Drawing.Color.White;
            this.xrTableCell20.Multiline = true;
            this.xrTableCell20.Name = "xrTableCell20";
            this.xrTableCell20.Padding = new DevExpress.XtraPrinting.PaddingInfo(20, 0, 0, 0, 100F);
            this.xrTableCell20.StylePriority.UseBackColor = false;
            this.xrTableCell20.StylePriority.UseFont = false;
            this.xrTableCell20.StylePriority.UseForeColor = false;
            this.xrTableCell20.StylePriority.UsePadding = false;
            this.xrTableCell20.StylePriority.UseTextAlignment = false;
            this.xrTableCell20.Text = "Balance :";
            this.xrTableCell20.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrTableCell20.Weight = 20.691209073631683D;
            // 
            // FhMotabaqy
            // 
            this.FhMotabaqy.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhMotabaqy.Multiline = true;
            this.FhMotabaqy.Name = "FhMotabaqy";
            this.FhMotabaqy.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 8, 0, 0, 100F);
            this.FhMotabaqy.StylePriority.UseFont = false;
            this.FhMotabaqy.StylePriority.UsePadding = false;
            this.FhMotabaqy.StylePriority.UseTextAlignment = false;
            this.FhMotabaqy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhMotabaqy.Weight = 51.9727808086914D;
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
            this.xrTable2.BackColor = System.Drawing.Color.FromArgb(224,224,224);
            this.xrTable2.BorderColor = System.Drawing.Color.FromArgb(224,224,224);
            this.xrTable2.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
            this.xrTable2.Font = new DevExpress.Drawing.DXFont("Arial", 11F);
            this.xrTable2.LocationFloat = new DevExpress.Utils.PointFloat(19.32566F, 0F);
            this.xrTable2.Name = "xrTable2";
            this.xrTable2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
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
            this.xrTableCell1,
            this.xrTableCell8,
            this.xrTableCell5,
            this.xrTableCell9,
            this.xrTableCell4,
            this.xrTableCell10});
            this.xrTableRow2.Name = "xrTableRow2";
            this.xrTableRow2.Weight = 1D;
            // 
            // xrTableCell1
            // 
            this.xrTableCell1.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell1.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell1.ForeColor = System.Drawing.Color.White;
            this.xrTableCell1.Multiline = true;
            this.xrTableCell1.Name = "xrTableCell1";
            this.xrTableCell1.Text = "Serial";
            this.xrTableCell1.Weight = 0.4549418123396466D;
            // 
            // xrTableCell8
            // 
            this.xrTableCell8.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell8.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell8.ForeColor = System.Drawing.Color.White;
            this.xrTableCell8.Multiline = true;
            this.xrTableCell8.Name = "xrTableCell8";
            this.xrTableCell8.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 2, 0, 0, 100F);
            this.xrTableCell8.StylePriority.UseBackColor = false;
            this.xrTableCell8.StylePriority.UseFont = false;
            this.xrTableCell8.StylePriority.UseForeColor = false;
            this.xrTableCell8.StylePriority.UsePadding = false;
            this.xrTableCell8.StylePriority.UseTextAlignment = false;
            this.xrTableCell8.Text = "Item Name";
            this.xrTableCell8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell8.Weight = 3.1075895519653387D;
            // 
            // xrTableCell5
            // 
            this.xrTableCell5.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell5.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell5.ForeColor = System.Drawing.Color.White;
            this.xrTableCell5.Multiline = true;
            this.xrTableCell5.Name = "xrTableCell5";
            this.xrTableCell5.Text = "Unit Price";
            this.xrTableCell5.Weight = 0.8301785009570308D;
            // 
            // xrTableCell9
            // 
            this.xrTableCell9.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell9.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell9.ForeColor = System.Drawing.Color.White;
            this.xrTableCell9.Multiline = true;
            this.xrTableCell9.Name = "xrTableCell9";
            this.xrTableCell9.Text = "Quantity";
            this.xrTableCell9.Weight = 0.6509473618429539D;
            // 
            // xrTableCell4
            // 
            this.xrTableCell4.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell4.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell4.ForeColor = System.Drawing.Color.White;
            this.xrTableCell4.Multiline = true;
            this.xrTableCell4.Name = "xrTableCell4";
            this.xrTableCell4.Text = "Discount";
            this.xrTableCell4.Weight = 0.8279640055408791D;
            // 
            // xrTableCell10
            // 
            this.xrTableCell10.BackColor = System.Drawing.SystemColors.HotTrack;
            this.xrTableCell10.Font = new DevExpress.Drawing.DXFont("Arial", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell10.ForeColor = System.Drawing.Color.White;
            this.xrTableCell10.Multiline = true;
            this.xrTableCell10.Name = "xrTableCell10";
            this.xrTableCell10.Text = "Total";
            this.xrTableCell10.Weight = 1.1283798206620572D;
            // 
            // FatoraReportA5GaneralEnglish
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
            this.Landscape = true;
            this.Margins = new DevExpress.Drawing.DXMargins(23F, 23F, 9.375F, 101.7487F);
            this.PageHeight = 583;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A5;
            this.PrinterName = "CombuteE";
            this.Version = "17.1";
            xrWatermark1.Id = "WACTITLE";
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this.TbDetails)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
        #endregion
    }
}
