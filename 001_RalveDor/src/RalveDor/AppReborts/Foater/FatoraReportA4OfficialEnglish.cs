/*
 * Builds an A4 DevExpress report for an invoice-style document. The constructor fills the company
 * header from the application settings. The caller then runs LoadInvoiceData, which builds the row
 * table through ReportHelpers, adds three derived text columns, makes that table the DataSource,
 * writes every header and footer label, and binds the detail cells last. SetPrevBalance writes
 * only the previous-balance value label, which LoadInvoiceData never touches, so the two can be
 * called in either order. Private helpers read the free-text type and pay-type values to decide
 * the title line and the pay-type line.
 */
using App;
using DevExpress.XtraReports.UI;
using Localization2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppReborts.Foater
{
    /// <summary>
    /// Report with six bands: top and bottom margins, a report header for company and party
    /// details, a page header holding the column-caption table, a detail band with one bound table
    /// row per data row, and a report footer for the totals block.
    /// </summary>
    public class FatoraReportA4OfficialEnglish : XtraReport
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.PageHeaderBand PageHeader;
        private DevExpress.XtraReports.UI.ReportFooterBand ReportFooter;
        /// <summary>
        /// Code never reaches this label through the field. Its Name is set to UiStrings.ZS(), and
        /// LoadInvoiceData finds it by that name through SetControlText.
        /// </summary>
        private DevExpress.XtraReports.UI.XRLabel LblJournalEntryCode;
        private DevExpress.XtraReports.UI.XRLabel LblFooterPrintedAt;
        private DevExpress.XtraReports.UI.XRPageInfo LblFooterPage;
        private DevExpress.XtraReports.UI.XRLabel LblFooterSystem;
        private DevExpress.XtraReports.UI.XRTable TblDetail;
        private DevExpress.XtraReports.UI.XRTableRow TblDetailRow;
        private DevExpress.XtraReports.UI.XRTableCell DNotes;
        private DevExpress.XtraReports.UI.XRTableCell DTotal;
        private DevExpress.XtraReports.UI.XRTableCell DPrice;
        private DevExpress.XtraReports.UI.XRTableCell DPiece;
        private DevExpress.XtraReports.UI.XRTableCell DUnit;
        private DevExpress.XtraReports.UI.XRTableCell DItem;
        private DevExpress.XtraReports.UI.XRTableCell DNo;
        private DevExpress.XtraReports.UI.XRPictureBox PicLogo;
        private DevExpress.XtraReports.UI.XRLabel LblComName;
        private DevExpress.XtraReports.UI.XRLabel LblAddress;
        private DevExpress.XtraReports.UI.XRLabel LblPhone;
        private DevExpress.XtraReports.UI.XRLabel LblInvoiceType;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderDate;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderTime;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderUser;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderPayType;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderCode;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderCustomer;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderCustomerAddress;
        private DevExpress.XtraReports.UI.XRLabel LblHeaderCustomerPhone;
        private DevExpress.XtraReports.UI.XRTable TblHeader;
        private DevExpress.XtraReports.UI.XRTableRow TblHeaderRow;
        private DevExpress.XtraReports.UI.XRTableCell HNotes;
        private DevExpress.XtraReports.UI.XRTableCell HTotal;
        private DevExpress.XtraReports.UI.XRTableCell HPrice;
        private DevExpress.XtraReports.UI.XRTableCell HPiece;
        private DevExpress.XtraReports.UI.XRTableCell HUnit;
        private DevExpress.XtraReports.UI.XRTableCell HItem;
        private DevExpress.XtraReports.UI.XRTableCell HNo;
        private DevExpress.XtraReports.UI.XRLabel LblTotalCaption;
        private DevExpress.XtraReports.UI.XRLabel LblTotalValue;
        private DevExpress.XtraReports.UI.XRLabel LblAmountWords;
        private DevExpress.XtraReports.UI.XRLabel LblPaidCaption;
        private DevExpress.XtraReports.UI.XRLabel LblPaidValue;
        private DevExpress.XtraReports.UI.XRLabel LblPrevBalanceCaption;
        private DevExpress.XtraReports.UI.XRLabel LblPrevBalanceValue;
        private DevExpress.XtraReports.UI.XRLabel LblRemainCaption;
        private DevExpress.XtraReports.UI.XRLabel LblRemainValue;
        private DevExpress.XtraReports.UI.XRLabel LblNoteCaption;
        private DevExpress.XtraReports.UI.XRLabel LblNoteValue;
        private DevExpress.XtraReports.UI.XRLabel LblLegal;
        private DevExpress.XtraReports.UI.XRLabel LblDiscountValue;
        private DevExpress.XtraReports.UI.XRLabel xrLabel6;
        private DevExpress.XtraReports.UI.XRLabel LblTaxValue;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;
        /// <summary>
        /// Named UiStrings.Zw(); that name and LblWithholding's UiStrings.ZX() are the two names
        /// passed to ReportHelpers.SetControlsVisible together with the withholding amount.
        /// </summary>
        private DevExpress.XtraReports.UI.XRLabel FhWithholding;
        private DevExpress.XtraReports.UI.XRLabel LblWithholding;
        private DevExpress.XtraReports.UI.XRLabel LbIExpencevValue;
        private DevExpress.XtraReports.UI.XRLabel xrLabel2;
        private DevExpress.XtraReports.UI.XRLabel LbIAdditionValue;
        private DevExpress.XtraReports.UI.XRLabel xrLabel3;
        private readonly CompanyInfo xInfo = new CompanyInfo();

        /// <summary>
        /// InitializeComponent must run first, because it creates the labels that the following
        /// lines fill. A null address becomes empty, and a blank phone prints only the UiStrings
        /// prefix.
        /// </summary>
        public FatoraReportA4OfficialEnglish()
        {
            InitializeComponent();
            PicLogo.Image = RalveDor.Classes.MelroliaCompanyIdentity.Logo();
            LblComName.Text = global::App.AppSettings2.Default.ComName;
            LblAddress.Text = UiStrings.aak() + (global::App.AppSettings2.Default.ComAddress ?? string.Empty);
            LblPhone.Text = UiStrings.aaK() + (string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.ComPhone) ? string.Empty : global::App.AppSettings2.Default.ComPhone);
            LblFooterSystem.Text = UiStrings.Pw();
        }
        /// <summary>
        /// Binds the seven detail cells to column names from UiStrings. SetBinding clears each
        /// cell's bindings first, so calling this again replaces the bindings instead of adding to
        /// them. DNo also carries a RecordNumber summary that restarts on every page.
        /// </summary>
        public void DataBainding()
        {
            SetBinding(DNo, UiStrings.Wf());
            SetBinding(DItem, UiStrings.Xl());
            SetBinding(DUnit, UiStrings.aBP());
            SetBinding(DPiece, UiStrings.aBp());
            SetBinding(DPrice, UiStrings.ZP());
            SetBinding(DTotal, UiStrings.ZQ());
            SetBinding(DNotes, UiStrings.aBQ());
        }
        public void LoadInvoiceData(
            DataTable invoiceItems,
            DateTime fhDate,
            string fhCode,
            string reciptNo,
            string accName,
            string accPhone,
            string accAddress,
            string fhNote,
            string fhPayType,
            string fhType,
            decimal fhTotal,
            decimal fhDaf,
            decimal fhMotabaqy,
            decimal fhNet,
            decimal fhDis,
            decimal fhEdafy,
            decimal fhTax,
            long fhRef,
            string CurrName,
            string ZabonName,
            decimal fhTotalQty,
            string NumberWord,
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
            // EnsureDisplayColumns has to run on the built table before it becomes the DataSource,
            // so the derived columns already exist when the cells bind to it.
            DataTable dtPrint = ReportHelpers.BuildReportTable(invoiceItems, false, false);
            EnsureDisplayColumns(dtPrint);
            this.DataSource = dtPrint;
            // Uses accName trimmed, or ZabonName when accName gives nothing, according to
            // ReportHelpers.TrimOrDefault.
            string displayAccountName = ReportHelpers.TrimOrDefault(accName, ZabonName);
            // A non-blank CurrName wins and is trimmed. Otherwise the name comes from
            // baseCurrencyName through ReportHelpers.TrimOrFallback.
            string docCurrencyDisplay = string.IsNullOrWhiteSpace(CurrName)
                ? ReportHelpers.TrimOrFallback(baseCurrencyName)
                : CurrName.Trim();
            string docSymbol = ReportHelpers.ResolveCurrencySymbol(docCurrencyDisplay, documentCurrencySymbol);

            // An explicit fhExpenses wins. Otherwise the value comes from the first of three
            // ExtendedProperties keys present on dtPrint, and it is 0 when none is present.
            decimal expenses = fhExpenses ?? GetDetailKeyDecimal(dtPrint,
                UiStrings.ZR(),
                UiStrings.nj(),
                UiStrings.nr());
            // With no argument and no property, the bearer is 0, which the switch below prints
            // with the same caption as the designer default.
            int expenseBearerValue = expensesBearerId ?? GetDetailKeyInt(dtPrint, UiStrings.nk(), 0);

            LblInvoiceType.Text = BuildTitle(fhType, fhPayType, docCurrencyDisplay);
            LblHeaderDate.Text = UiStrings.aCj() + fhDate.ToString(UiStrings.gv());
            LblHeaderTime.Text = UiStrings.pB() + fhDate.ToString(UiStrings.aCK());
            LblHeaderUser.Text = UiStrings.aAh() + (global::App.AppSettings2.Default.CurrUserFullName ?? string.Empty);
            // Empty for check or transfer documents, because BuildTitle already names those in the
            // title.
            LblHeaderPayType.Text = PayTypeEn(fhType, fhPayType);
            LblHeaderCode.Text = UiStrings.aCk() + (fhCode ?? string.Empty);
            // Writes to the footer label whose Name is UiStrings.ZS(). If no control has that
            // name, nothing happens.
            SetControlText(UiStrings.ZS(), BuildVoucherReferenceLine(fhRef, journalEntryCode, costCenterName));
            LblHeaderCustomer.Text = UiStrings.aCL() + (displayAccountName ?? string.Empty);
            LblHeaderCustomerAddress.Text = UiStrings.aak() + (accAddress ?? string.Empty);
            LblHeaderCustomerPhone.Text = UiStrings.aCl() + (accPhone ?? string.Empty);
            LblTotalValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTotal, docCurrencyDisplay, docSymbol);
            LblPaidValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, docCurrencyDisplay, docSymbol);
            // A negative remainder switches only the caption. The value keeps its sign and is
            // formatted like the other amounts.
            LblRemainCaption.Text = fhMotabaqy < 0 ? UiStrings.aCm() : UiStrings.aCM();
            LblRemainValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhMotabaqy, docCurrencyDisplay, docSymbol);
            LblDiscountValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDis, docCurrencyDisplay, docSymbol);
            LbIAdditionValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, docCurrencyDisplay, docSymbol);
            LblTaxValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTax, docCurrencyDisplay, docSymbol);
            // A null withholding amount is treated as 0, and that 0 is what decides visibility on
            // the next lines.
            decimal whv = fhWithholding ?? 0m;
            // The caption is the UiStrings text plus the formatted percent (a null percent goes to
            // AppendFormattedAmount as is), followed by the colon suffix.
            LblWithholding.Text = ReportHelpers.AppendFormattedAmount(
                UiStrings.aAL(),
                withholdingPercent)
                + UiStrings.ColonSuffix();
            FhWithholding.Text = ReportHelpers.FormatAmountWithLabelAndNote(whv, docCurrencyDisplay, docSymbol);
            // Passes the withholding amount and the two withholding controls, by name, to the
            // helper that sets their visibility.
            ReportHelpers.SetControlsVisible(this, whv, new[] { UiStrings.Zw(), UiStrings.ZX() });
            LbIExpencevValue.Text = ReportHelpers.FormatAmountWithLabelAndNote(expenses, docCurrencyDisplay, docSymbol);
            // Bearer 2 selects aCn, bearer 1 selects aCO, and any other value, including the
            // default 0, selects aCN.
            xrLabel2.Text = expenseBearerValue == 2
                ? UiStrings.aCn()
                : (expenseBearerValue == 1 ? UiStrings.aCO() : UiStrings.aCN());
            LblNoteValue.Text = fhNote ?? string.Empty;
            LblAmountWords.Text = AmountInWordsLine(NumberWord, fhNet, docCurrencyDisplay, docSymbol);
            // The timestamp is taken when the data is loaded, not when the page is rendered or
            // printed.
            LblFooterPrintedAt.Text = UiStrings.aCo() + System.DateTime.Now.ToString(UiStrings.Zr());
            // Binding runs last, after DataSource is set to the table that now has the derived
            // columns.
            DataBainding();
        }

        /// <summary>
        /// FindControl searches nested bands and controls recursively. A missing control is
        /// ignored, and null text is written as empty.
        /// </summary>
        private void SetControlText(string controlName, string text)
        {
            XRControl control = FindControl(controlName, true);
            if (control != null)
            {
                control.Text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// Prefers the supplied words with any known prefix stripped. If nothing remains, it falls
        /// back to a different caption followed by the formatted net amount.
        /// </summary>
        private static string AmountInWordsLine(string numberWord, decimal fhNet, string docCurrencyDisplay, string docSymbol)
        {
            string words = StripAmountWordsPrefix(numberWord);
            if (!string.IsNullOrWhiteSpace(words))
            {
                return UiStrings.aCP() + words;
            }

            return UiStrings.aCp() + ReportHelpers.FormatAmountWithLabelAndNote(fhNet, docCurrencyDisplay, docSymbol);
        }

        /// <summary>
        /// Removes only the first prefix in array order that matches case-insensitively, so a
        /// shorter prefix listed before a longer one would win. After that it drops one leading
        /// character if the text starts with the colon suffix. Blank input returns empty.
        /// </summary>
        private static string StripAmountWordsPrefix(string numberWord)
        {
            if (string.IsNullOrWhiteSpace(numberWord))
            {
                return string.Empty;
            }

            string text = numberWord.Trim();
            string[] prefixes = { UiStrings.zf(), UiStrings.zG(), UiStrings.zg(), UiStrings.zH(), UiStrings.NE(), UiStrings.zI() };
            foreach (string prefix in prefixes)
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length).Trim();
                    if (text.StartsWith(UiStrings.ColonSuffix()))
                    {
                        text = text.Substring(1).Trim();
                    }
                    break;
                }
            }

            return text;
        }

        /// <summary>
        /// Joins up to three parts with the pay-type separator: the type line, the pay line, and
        /// the currency. For example, a non-check type "T" with pay type "P" gives
        /// NormalizePayTypeEn("T") + sep + NormalizePayTypeEn("P") + sep + aCQ() + currency. For a
        /// check or transfer, the pay line is dropped and the type line is that label.
        /// </summary>
        private static string BuildTitle(string fhType, string fhPayType, string docCurrencyDisplay)
        {
            string invoiceLine = CheckOrTransferLabel(fhType, fhPayType);
            if (string.IsNullOrWhiteSpace(invoiceLine))
            {
                invoiceLine = NormalizePayTypeEn(fhType);
            }
            string payLine = IsCheckOrTransfer(fhType, fhPayType) ? string.Empty : NormalizePayTypeEn(fhPayType);

            string result = string.Empty;

            if (!string.IsNullOrWhiteSpace(invoiceLine))
            {
                result = invoiceLine;
            }

            if (!string.IsNullOrWhiteSpace(payLine))
            {
                result = result + (result.Length > 0 ? UiStrings.PayTypeSeparator() : string.Empty) + payLine;
            }

            if (!string.IsNullOrWhiteSpace(docCurrencyDisplay))
            {
                result = result + (result.Length > 0 ? UiStrings.PayTypeSeparator() : string.Empty) + UiStrings.aCQ() + docCurrencyDisplay;
            }

            return result;
        }
        /// <summary>
        /// Returns the aCq() prefix plus the normalized pay type. The result is empty for check or
        /// transfer documents or when the pay type is blank.
        /// </summary>
        private static string PayTypeEn(string fhType, string fhPayType)
        {
            if (IsCheckOrTransfer(fhType, fhPayType))
            {
                return string.Empty;
            }

            string payType = NormalizePayTypeEn(fhPayType);
            if (!string.IsNullOrWhiteSpace(payType))
            {
                return UiStrings.aCq() + payType;
            }

            return string.Empty;
        }

        /// <summary>
        /// Searches both fields, joined by the field separator, for the same five keywords,
        /// ignoring case. This returns true exactly when CheckOrTransferLabel returns a non-empty
        /// label.
        /// </summary>
        private static bool IsCheckOrTransfer(string fhType, string fhPayType)
        {
            string text = ((fhType ?? string.Empty) + UiStrings.FieldSeparator() + (fhPayType ?? string.Empty)).Trim();
            return text.IndexOf(UiStrings.lU(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.aAT(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.lu(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.aAt(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.aAU(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The first keyword group wins. Text that matches both groups is labelled aAT().
        /// </summary>
        private static string CheckOrTransferLabel(string fhType, string fhPayType)
        {
            string text = ((fhType ?? string.Empty) + UiStrings.FieldSeparator() + (fhPayType ?? string.Empty)).Trim();
            if (text.IndexOf(UiStrings.lU(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.aAT(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.aAT();
            }

            if (text.IndexOf(UiStrings.lu(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.aAt(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(UiStrings.aAU(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.aAt();
            }

            return string.Empty;
        }

        /// <summary>
        /// string.Contains is ordinal and case-sensitive here, unlike the IndexOf checks above. The
        /// first match in the listed order decides the label, and an unmatched value comes back
        /// trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizePayTypeEn(string fhPayType)
        {
            if (string.IsNullOrWhiteSpace(fhPayType))
            {
                return string.Empty;
            }

            string payType = fhPayType.Trim();
            if (payType.Contains(UiStrings.lU())) return UiStrings.aAT();
            if (payType.Contains(UiStrings.lu())) return UiStrings.aAt();
            if (payType.Contains(UiStrings.MN())) return UiStrings.aAv();
            if (payType.Contains(UiStrings.TaxInvoiceKeyword())) return UiStrings.aAW();
            if (payType.Contains(UiStrings.aCR())) return UiStrings.aCr();
            if (payType.Contains(UiStrings.xA())) return UiStrings.aAx();
            if (payType.Contains(UiStrings.lW()) || payType.Contains(UiStrings.xB())) return UiStrings.aAY();
            if (payType.Contains(UiStrings.aAu())) return UiStrings.aAy();

            return payType;
        }

        /// <summary>
        /// Disposes the component container when disposing is true, then lets XtraReport release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout in report units of hundredths of an inch. The A4 page is 827 wide, with
        /// 38 margins on each side, which leaves 751. Both tables start at 20 and are 721 wide,
        /// ending at 741. The top and bottom margin bands match the 14 and 66.16669 margins. The
        /// BeginInit and EndInit pairs bracket the table and report setup.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraReports.UI.XRSummary xrSummary1 = new DevExpress.XtraReports.UI.XRSummary();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.LblLegal = new DevExpress.XtraReports.UI.XRLabel();
            this.LblFooterPrintedAt = new DevExpress.XtraReports.UI.XRLabel();
            this.LblFooterPage = new DevExpress.XtraReports.UI.XRPageInfo();
            this.LblFooterSystem = new DevExpress.XtraReports.UI.XRLabel();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.TblDetail = new DevExpress.XtraReports.UI.XRTable();
            this.TblDetailRow = new DevExpress.XtraReports.UI.XRTableRow();
            this.DNo = new DevExpress.XtraReports.UI.XRTableCell();
            this.DItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.DUnit = new DevExpress.XtraReports.UI.XRTableCell();
            this.DPiece = new DevExpress.XtraReports.UI.XRTableCell();
            this.DPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.DTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.DNotes = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LblComName = new DevExpress.XtraReports.UI.XRLabel();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.LblInvoiceType = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderDate = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderTime = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderUser = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderPayType = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderCode = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderCustomer = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderCustomerAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.LblHeaderCustomerPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.PageHeader = new DevExpress.XtraReports.UI.PageHeaderBand();
            this.TblHeader = new DevExpress.XtraReports.UI.XRTable();
            this.TblHeaderRow = new DevExpress.XtraReports.UI.XRTableRow();
            this.HNo = new DevExpress.XtraReports.UI.XRTableCell();
            this.HItem = new DevExpress.XtraReports.UI.XRTableCell();
            this.HUnit = new DevExpress.XtraReports.UI.XRTableCell();
            this.HPiece = new DevExpress.XtraReports.UI.XRTableCell();
            this.HPrice = new DevExpress.XtraReports.UI.XRTableCell();
            this.HTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.HNotes = new DevExpress.XtraReports.UI.XRTableCell();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.LblJournalEntryCode = new DevExpress.XtraReports.UI.XRLabel();
            this.LbIAdditionValue = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel3 = new DevExpress.XtraReports.UI.XRLabel();
            this.LblDiscountValue = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel6 = new DevExpress.XtraReports.UI.XRLabel();
            this.LblTaxValue = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            this.FhWithholding = new DevExpress.XtraReports.UI.XRLabel();
            this.LblWithholding = new DevExpress.XtraReports.UI.XRLabel();
            this.LbIExpencevValue = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            this.LblTotalCaption = new DevExpress.XtraReports.UI.XRLabel();
            this.LblTotalValue = new DevExpress.XtraReports.UI.XRLabel();
            this.LblAmountWords = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPaidCaption = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPaidValue = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPrevBalanceCaption = new DevExpress.XtraReports.UI.XRLabel();
            this.LblPrevBalanceValue = new DevExpress.XtraReports.UI.XRLabel();
            this.LblRemainCaption = new DevExpress.XtraReports.UI.XRLabel();
            this.LblRemainValue = new DevExpress.XtraReports.UI.XRLabel();
            this.LblNoteCaption = new DevExpress.XtraReports.UI.XRLabel();
            this.LblNoteValue = new DevExpress.XtraReports.UI.XRLabel();
            ((System.ComponentModel.ISupportInitialize)(this.TblDetail)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TblHeader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.HeightF = 14F;
            this.TopMargin.Name = UiStrings.Wj();
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblLegal,
            this.LblFooterPrintedAt,
            this.LblFooterPage,
            this.LblFooterSystem});
            this.BottomMargin.HeightF = 66.16669F;
            this.BottomMargin.Name = UiStrings.Wo();
            // 
            // LblLegal
            // 
            this.LblLegal.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblLegal.LocationFloat = new DevExpress.Utils.PointFloat(18.5F, 0F);
            this.LblLegal.Multiline = true;
            this.LblLegal.Name = UiStrings.abb();
            this.LblLegal.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblLegal.SizeF = new System.Drawing.SizeF(720F, 22F);
            this.LblLegal.Text = UiStrings.aCS();
            this.LblLegal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblFooterPrintedAt
            // 
            this.LblFooterPrintedAt.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 9F);
            this.LblFooterPrintedAt.LocationFloat = new DevExpress.Utils.PointFloat(16F, 32.16669F);
            this.LblFooterPrintedAt.Multiline = true;
            this.LblFooterPrintedAt.Name = UiStrings.abc();
            this.LblFooterPrintedAt.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblFooterPrintedAt.SizeF = new System.Drawing.SizeF(250F, 18F);
            this.LblFooterPrintedAt.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblFooterPage
            // 
            this.LblFooterPage.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 9F);
            this.LblFooterPage.LocationFloat = new DevExpress.Utils.PointFloat(292F, 32.16669F);
            this.LblFooterPage.Name = UiStrings.abD();
            this.LblFooterPage.PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal;
            this.LblFooterPage.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblFooterPage.SizeF = new System.Drawing.SizeF(160F, 18F);
            this.LblFooterPage.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.LblFooterPage.TextFormatString = UiStrings.aCs();
            // 
            // LblFooterSystem
            // 
            this.LblFooterSystem.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 10F);
            this.LblFooterSystem.LocationFloat = new DevExpress.Utils.PointFloat(463F, 32.16669F);
            this.LblFooterSystem.Multiline = true;
            this.LblFooterSystem.Name = UiStrings.abd();
            this.LblFooterSystem.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblFooterSystem.SizeF = new System.Drawing.SizeF(276F, 18F);
            this.LblFooterSystem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // Detail
            // 
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.TblDetail});
            this.Detail.HeightF = 30F;
            this.Detail.Name = UiStrings.WU();
            // 
            // TblDetail
            // 
            this.TblDetail.BorderColor = System.Drawing.Color.Gray;
            this.TblDetail.Borders = ((DevExpress.XtraPrinting.BorderSide)(((DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right) 
            | DevExpress.XtraPrinting.BorderSide.Bottom)));
            this.TblDetail.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 10f);
            this.TblDetail.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            this.TblDetail.Name = UiStrings.abE();
            this.TblDetail.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.TblDetail.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.TblDetailRow});
            this.TblDetail.SizeF = new System.Drawing.SizeF(721F, 30F);
            this.TblDetail.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TblDetailRow
            // 
            this.TblDetailRow.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.DNo,
            this.DItem,
            this.DUnit,
            this.DPiece,
            this.DPrice,
            this.DTotal,
            this.DNotes});
            this.TblDetailRow.Name = UiStrings.abe();
            this.TblDetailRow.Weight = 1D;
            // 
            // DNo
            // 
            this.DNo.Multiline = true;
            this.DNo.Name = UiStrings.abI();
            xrSummary1.Func = DevExpress.XtraReports.UI.SummaryFunc.RecordNumber;
            xrSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Page;
            this.DNo.Summary = xrSummary1;
            this.DNo.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.DNo.Weight = 0.5D;
            // 
            // DItem
            // 
            this.DItem.Multiline = true;
            this.DItem.Name = UiStrings.abh();
            this.DItem.Padding = new DevExpress.XtraPrinting.PaddingInfo(8, 4, 0, 0, 100F);
            this.DItem.StylePriority.UseTextAlignment = false;
            this.DItem.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.DItem.Weight = 2.8D;
            // 
            // DUnit
            // 
            this.DUnit.Multiline = true;
            this.DUnit.Name = UiStrings.abH();
            this.DUnit.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 100F);
            this.DUnit.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.DUnit.Weight = 0.95D;
            // 
            // DPiece
            // 
            this.DPiece.Multiline = true;
            this.DPiece.Name = UiStrings.abg();
            this.DPiece.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 100F);
            this.DPiece.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.DPiece.Weight = 0.9D;
            // 
            // DPrice
            // 
            this.DPrice.Multiline = true;
            this.DPrice.Name = UiStrings.abG();
            this.DPrice.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 100F);
            this.DPrice.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.DPrice.Weight = 1.05D;
            // 
            // DTotal
            // 
            this.DTotal.Multiline = true;
            this.DTotal.Name = UiStrings.abf();
            this.DTotal.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 100F);
            this.DTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.DTotal.Weight = 1.25D;
            // 
            // DNotes
            // 
            this.DNotes.Multiline = true;
            this.DNotes.Name = UiStrings.abF();
            this.DNotes.Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 0, 0, 100F);
            this.DNotes.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            this.DNotes.Weight = 1.55D;
            // 
            // ReportHeader
            // 
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.PicLogo,
            this.LblComName,
            this.LblAddress,
            this.LblPhone,
            this.LblInvoiceType,
            this.LblHeaderDate,
            this.LblHeaderTime,
            this.LblHeaderUser,
            this.LblHeaderPayType,
            this.LblHeaderCode,
            this.LblHeaderCustomer,
            this.LblHeaderCustomerAddress,
            this.LblHeaderCustomerPhone});
            this.ReportHeader.HeightF = 183F;
            this.ReportHeader.Name = UiStrings.wH();
            // 
            // PicLogo
            // 
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(650.5001F, 0F);
            this.PicLogo.Name = UiStrings.CompanyLogoPictureName();
            this.PicLogo.SizeF = new System.Drawing.SizeF(88F, 66F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // LblComName
            // 
            this.LblComName.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 28F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(18.50001F, 0F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = UiStrings.CompanyNameLabelName();
            this.LblComName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblComName.SizeF = new System.Drawing.SizeF(614.5834F, 66F);
            this.LblComName.Text = UiStrings.aaa();
            this.LblComName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblAddress
            // 
            this.LblAddress.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(400.5278F, 75F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = UiStrings.CompanyAddressLabelName();
            this.LblAddress.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblAddress.SizeF = new System.Drawing.SizeF(339.4722F, 20F);
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = UiStrings.iW();
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblPhone
            // 
            this.LblPhone.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(20F, 75F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = UiStrings.Wl();
            this.LblPhone.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblPhone.SizeF = new System.Drawing.SizeF(370.9F, 20F);
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = UiStrings.ac();
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblInvoiceType
            // 
            this.LblInvoiceType.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblInvoiceType.LocationFloat = new DevExpress.Utils.PointFloat(278.75F, 108F);
            this.LblInvoiceType.Multiline = true;
            this.LblInvoiceType.Name = UiStrings.abi();
            this.LblInvoiceType.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblInvoiceType.SizeF = new System.Drawing.SizeF(233.5418F, 22.00001F);
            this.LblInvoiceType.Text = UiStrings.aAv();
            this.LblInvoiceType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderDate
            // 
            this.LblHeaderDate.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderDate.LocationFloat = new DevExpress.Utils.PointFloat(20F, 108F);
            this.LblHeaderDate.Multiline = true;
            this.LblHeaderDate.Name = UiStrings.abJ();
            this.LblHeaderDate.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderDate.SizeF = new System.Drawing.SizeF(230F, 21.99999F);
            this.LblHeaderDate.Text = UiStrings.aCT();
            this.LblHeaderDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderTime
            // 
            this.LblHeaderTime.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderTime.LocationFloat = new DevExpress.Utils.PointFloat(20F, 132F);
            this.LblHeaderTime.Multiline = true;
            this.LblHeaderTime.Name = UiStrings.abK();
            this.LblHeaderTime.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderTime.SizeF = new System.Drawing.SizeF(230F, 20F);
            this.LblHeaderTime.Text = UiStrings.aCt();
            this.LblHeaderTime.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderUser
            // 
            this.LblHeaderUser.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderUser.LocationFloat = new DevExpress.Utils.PointFloat(20F, 154F);
            this.LblHeaderUser.Multiline = true;
            this.LblHeaderUser.Name = UiStrings.abL();
            this.LblHeaderUser.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderUser.SizeF = new System.Drawing.SizeF(230F, 20F);
            this.LblHeaderUser.Text = UiStrings.aCU();
            this.LblHeaderUser.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderPayType
            // 
            this.LblHeaderPayType.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderPayType.LocationFloat = new DevExpress.Utils.PointFloat(278.75F, 132F);
            this.LblHeaderPayType.Multiline = true;
            this.LblHeaderPayType.Name = UiStrings.abM();
            this.LblHeaderPayType.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderPayType.SizeF = new System.Drawing.SizeF(233.5418F, 20F);
            this.LblHeaderPayType.Text = UiStrings.aCu();
            this.LblHeaderPayType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderCode
            // 
            this.LblHeaderCode.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderCode.LocationFloat = new DevExpress.Utils.PointFloat(278.75F, 154F);
            this.LblHeaderCode.Multiline = true;
            this.LblHeaderCode.Name = UiStrings.abN();
            this.LblHeaderCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderCode.SizeF = new System.Drawing.SizeF(233.5418F, 20F);
            this.LblHeaderCode.Text = UiStrings.aCV();
            this.LblHeaderCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderCustomer
            // 
            this.LblHeaderCustomer.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderCustomer.LocationFloat = new DevExpress.Utils.PointFloat(512.2919F, 108F);
            this.LblHeaderCustomer.Multiline = true;
            this.LblHeaderCustomer.Name = UiStrings.abO();
            this.LblHeaderCustomer.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderCustomer.SizeF = new System.Drawing.SizeF(227.7081F, 21.99999F);
            this.LblHeaderCustomer.Text = UiStrings.aCv();
            this.LblHeaderCustomer.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderCustomerAddress
            // 
            this.LblHeaderCustomerAddress.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderCustomerAddress.LocationFloat = new DevExpress.Utils.PointFloat(512.2919F, 132F);
            this.LblHeaderCustomerAddress.Multiline = true;
            this.LblHeaderCustomerAddress.Name = UiStrings.abP();
            this.LblHeaderCustomerAddress.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderCustomerAddress.SizeF = new System.Drawing.SizeF(227.7081F, 20F);
            this.LblHeaderCustomerAddress.Text = UiStrings.aCW();
            this.LblHeaderCustomerAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LblHeaderCustomerPhone
            // 
            this.LblHeaderCustomerPhone.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblHeaderCustomerPhone.LocationFloat = new DevExpress.Utils.PointFloat(512.2919F, 154F);
            this.LblHeaderCustomerPhone.Multiline = true;
            this.LblHeaderCustomerPhone.Name = UiStrings.abQ();
            this.LblHeaderCustomerPhone.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblHeaderCustomerPhone.SizeF = new System.Drawing.SizeF(227.7081F, 20F);
            this.LblHeaderCustomerPhone.Text = UiStrings.aCw();
            this.LblHeaderCustomerPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // PageHeader
            // 
            this.PageHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.TblHeader});
            this.PageHeader.HeightF = 33F;
            this.PageHeader.Name = UiStrings.wl();
            // 
            // TblHeader
            // 
            this.TblHeader.BorderColor = System.Drawing.Color.Gray;
            this.TblHeader.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.TblHeader.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 10F, DevExpress.Drawing.DXFontStyle.Bold);
            this.TblHeader.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            this.TblHeader.Name = UiStrings.abR();
            this.TblHeader.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.TblHeader.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.TblHeaderRow});
            this.TblHeader.SizeF = new System.Drawing.SizeF(721F, 33F);
            this.TblHeader.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TblHeaderRow
            // 
            this.TblHeaderRow.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.HNo,
            this.HItem,
            this.HUnit,
            this.HPiece,
            this.HPrice,
            this.HTotal,
            this.HNotes});
            this.TblHeaderRow.Name = UiStrings.abr();
            this.TblHeaderRow.Weight = 1D;
            // 
            // HNo
            // 
            this.HNo.Multiline = true;
            this.HNo.Name = UiStrings.abw();
            this.HNo.Text = UiStrings.aaF();
            this.HNo.Weight = 0.5D;
            // 
            // HItem
            // 
            this.HItem.Multiline = true;
            this.HItem.Name = UiStrings.abv();
            this.HItem.Text = UiStrings.aCX();
            this.HItem.Weight = 2.8D;
            // 
            // HUnit
            // 
            this.HUnit.Multiline = true;
            this.HUnit.Name = UiStrings.abV();
            this.HUnit.Text = UiStrings.MeasureKeyPrefix();
            this.HUnit.Weight = 0.95D;
            // 
            // HPiece
            // 
            this.HPiece.Multiline = true;
            this.HPiece.Name = UiStrings.abU();
            this.HPiece.Text = UiStrings.QuantityAltField();
            this.HPiece.Weight = 0.9D;
            // 
            // HPrice
            // 
            this.HPrice.Multiline = true;
            this.HPrice.Name = UiStrings.abt();
            this.HPrice.Text = UiStrings.PriceAltField();
            this.HPrice.Weight = 1.05D;
            // 
            // HTotal
            // 
            this.HTotal.Multiline = true;
            this.HTotal.Name = UiStrings.abs();
            this.HTotal.Text = UiStrings.TotalField();
            this.HTotal.Weight = 1.25D;
            // 
            // HNotes
            // 
            this.HNotes.Multiline = true;
            this.HNotes.Name = UiStrings.abS();
            this.HNotes.Text = UiStrings.HA();
            this.HNotes.Weight = 1.55D;
            // 
            // ReportFooter
            // 
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblJournalEntryCode,
            this.LbIAdditionValue,
            this.xrLabel3,
            this.LblDiscountValue,
            this.xrLabel6,
            this.LblTaxValue,
            this.xrLabel4,
            this.FhWithholding,
            this.LblWithholding,
            this.LbIExpencevValue,
            this.xrLabel2,
            this.LblTotalCaption,
            this.LblTotalValue,
            this.LblAmountWords,
            this.LblPaidCaption,
            this.LblPaidValue,
            this.LblPrevBalanceCaption,
            this.LblPrevBalanceValue,
            this.LblRemainCaption,
            this.LblRemainValue,
            this.LblNoteCaption,
            this.LblNoteValue});
            this.ReportFooter.HeightF = 220.4584F;
            this.ReportFooter.Name = UiStrings.zs();
            // 
            // LblJournalEntryCode
            // 
            this.LblJournalEntryCode.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 9F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblJournalEntryCode.ForeColor = System.Drawing.Color.DimGray;
            this.LblJournalEntryCode.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 189.5417F);
            this.LblJournalEntryCode.Multiline = true;
            this.LblJournalEntryCode.Name = UiStrings.ZS();
            this.LblJournalEntryCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblJournalEntryCode.SizeF = new System.Drawing.SizeF(716F, 22F);
            this.LblJournalEntryCode.StylePriority.UseFont = false;
            this.LblJournalEntryCode.StylePriority.UseForeColor = false;
            this.LblJournalEntryCode.StylePriority.UseTextAlignment = false;
            this.LblJournalEntryCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LbIAdditionValue
            // 
            this.LbIAdditionValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LbIAdditionValue.LocationFloat = new DevExpress.Utils.PointFloat(94.79999F, 29.99999F);
            this.LbIAdditionValue.Multiline = true;
            this.LbIAdditionValue.Name = UiStrings.abX();
            this.LbIAdditionValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LbIAdditionValue.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.LbIAdditionValue.StylePriority.UseTextAlignment = false;
            this.LbIAdditionValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel3
            // 
            this.xrLabel3.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(23.79999F, 29.99992F);
            this.xrLabel3.Multiline = true;
            this.xrLabel3.Name = UiStrings.WP();
            this.xrLabel3.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel3.SizeF = new System.Drawing.SizeF(69F, 22F);
            this.xrLabel3.Text = UiStrings.aCx();
            this.xrLabel3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblDiscountValue
            // 
            this.LblDiscountValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblDiscountValue.LocationFloat = new DevExpress.Utils.PointFloat(94.79999F, 57.99999F);
            this.LblDiscountValue.Multiline = true;
            this.LblDiscountValue.Name = UiStrings.abY();
            this.LblDiscountValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblDiscountValue.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.LblDiscountValue.StylePriority.UseTextAlignment = false;
            this.LblDiscountValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel6
            // 
            this.xrLabel6.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel6.LocationFloat = new DevExpress.Utils.PointFloat(23.79999F, 57.99993F);
            this.xrLabel6.Multiline = true;
            this.xrLabel6.Name = UiStrings.aby();
            this.xrLabel6.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel6.SizeF = new System.Drawing.SizeF(69F, 22F);
            this.xrLabel6.Text = UiStrings.aCY();
            this.xrLabel6.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblTaxValue
            // 
            this.LblTaxValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblTaxValue.LocationFloat = new DevExpress.Utils.PointFloat(345.2F, 57.99999F);
            this.LblTaxValue.Multiline = true;
            this.LblTaxValue.Name = UiStrings.abz();
            this.LblTaxValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblTaxValue.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.LblTaxValue.StylePriority.UseTextAlignment = false;
            this.LblTaxValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel4
            // 
            this.xrLabel4.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(248.2001F, 57.99999F);
            this.xrLabel4.Multiline = true;
            this.xrLabel4.Name = UiStrings.zr();
            this.xrLabel4.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel4.SizeF = new System.Drawing.SizeF(95F, 22F);
            this.xrLabel4.Text = UiStrings.aCy();
            this.xrLabel4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblWithholding
            // 
            this.LblWithholding.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblWithholding.LocationFloat = new DevExpress.Utils.PointFloat(152.2001F, 115F);
            this.LblWithholding.Multiline = true;
            this.LblWithholding.Name = UiStrings.ZX();
            this.LblWithholding.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblWithholding.SizeF = new System.Drawing.SizeF(191F, 22F);
            this.LblWithholding.StylePriority.UseTextAlignment = false;
            this.LblWithholding.Text = UiStrings.aCZ();
            this.LblWithholding.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // FhWithholding
            // 
            this.FhWithholding.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.FhWithholding.LocationFloat = new DevExpress.Utils.PointFloat(345.2F, 115F);
            this.FhWithholding.Multiline = true;
            this.FhWithholding.Name = UiStrings.Zw();
            this.FhWithholding.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.FhWithholding.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.FhWithholding.StylePriority.UseTextAlignment = false;
            this.FhWithholding.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LbIExpencevValue
            // 
            this.LbIExpencevValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LbIExpencevValue.LocationFloat = new DevExpress.Utils.PointFloat(594.7F, 57.99999F);
            this.LbIExpencevValue.Multiline = true;
            this.LbIExpencevValue.Name = UiStrings.aCB();
            this.LbIExpencevValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LbIExpencevValue.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.LbIExpencevValue.StylePriority.UseTextAlignment = false;
            this.LbIExpencevValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel2
            // 
            this.xrLabel2.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(495.2F, 57.99993F);
            this.xrLabel2.Multiline = true;
            this.xrLabel2.Name = UiStrings.WR();
            this.xrLabel2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.xrLabel2.SizeF = new System.Drawing.SizeF(97F, 22F);
            this.xrLabel2.Text = UiStrings.aCN();
            this.xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblTotalCaption
            // 
            this.LblTotalCaption.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblTotalCaption.LocationFloat = new DevExpress.Utils.PointFloat(495.2F, 2.000014F);
            this.LblTotalCaption.Multiline = true;
            this.LblTotalCaption.Name = UiStrings.aCb();
            this.LblTotalCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblTotalCaption.SizeF = new System.Drawing.SizeF(96F, 22F);
            this.LblTotalCaption.Text = UiStrings.aCz();
            this.LblTotalCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblTotalValue
            // 
            this.LblTotalValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblTotalValue.LocationFloat = new DevExpress.Utils.PointFloat(594.7F, 2.000014F);
            this.LblTotalValue.Multiline = true;
            this.LblTotalValue.Name = UiStrings.aCc();
            this.LblTotalValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblTotalValue.SizeF = new System.Drawing.SizeF(146F, 22F);
            this.LblTotalValue.StylePriority.UseTextAlignment = false;
            this.LblTotalValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblAmountWords
            // 
            this.LblAmountWords.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblAmountWords.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 2F);
            this.LblAmountWords.Multiline = true;
            this.LblAmountWords.Name = UiStrings.aCD();
            this.LblAmountWords.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblAmountWords.SizeF = new System.Drawing.SizeF(466.8F, 22F);
            this.LblAmountWords.StylePriority.UseTextAlignment = false;
            this.LblAmountWords.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LblPaidCaption
            // 
            this.LblPaidCaption.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblPaidCaption.LocationFloat = new DevExpress.Utils.PointFloat(495.2F, 29.99996F);
            this.LblPaidCaption.Multiline = true;
            this.LblPaidCaption.Name = UiStrings.aCd();
            this.LblPaidCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblPaidCaption.SizeF = new System.Drawing.SizeF(96F, 22F);
            this.LblPaidCaption.Text = UiStrings.acA();
            this.LblPaidCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblPaidValue
            // 
            this.LblPaidValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblPaidValue.LocationFloat = new DevExpress.Utils.PointFloat(594.7F, 29.99999F);
            this.LblPaidValue.Multiline = true;
            this.LblPaidValue.Name = UiStrings.aCe();
            this.LblPaidValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblPaidValue.SizeF = new System.Drawing.SizeF(146F, 22F);
            this.LblPaidValue.StylePriority.UseTextAlignment = false;
            this.LblPaidValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblPrevBalanceCaption
            // 
            this.LblPrevBalanceCaption.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblPrevBalanceCaption.LocationFloat = new DevExpress.Utils.PointFloat(248.2001F, 29.99999F);
            this.LblPrevBalanceCaption.Multiline = true;
            this.LblPrevBalanceCaption.Name = UiStrings.aCF();
            this.LblPrevBalanceCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblPrevBalanceCaption.SizeF = new System.Drawing.SizeF(95F, 22F);
            this.LblPrevBalanceCaption.Text = UiStrings.aca();
            this.LblPrevBalanceCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblPrevBalanceValue
            // 
            this.LblPrevBalanceValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblPrevBalanceValue.LocationFloat = new DevExpress.Utils.PointFloat(345.2F, 29.99999F);
            this.LblPrevBalanceValue.Multiline = true;
            this.LblPrevBalanceValue.Name = UiStrings.aCG();
            this.LblPrevBalanceValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblPrevBalanceValue.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.LblPrevBalanceValue.StylePriority.UseTextAlignment = false;
            this.LblPrevBalanceValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblRemainCaption
            // 
            this.LblRemainCaption.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblRemainCaption.LocationFloat = new DevExpress.Utils.PointFloat(497.2001F, 87.00002F);
            this.LblRemainCaption.Multiline = true;
            this.LblRemainCaption.Name = UiStrings.aCg();
            this.LblRemainCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblRemainCaption.SizeF = new System.Drawing.SizeF(95F, 22F);
            this.LblRemainCaption.Text = UiStrings.aCM();
            this.LblRemainCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblRemainValue
            // 
            this.LblRemainValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblRemainValue.LocationFloat = new DevExpress.Utils.PointFloat(594.2999F, 87.00002F);
            this.LblRemainValue.Multiline = true;
            this.LblRemainValue.Name = UiStrings.aCh();
            this.LblRemainValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblRemainValue.SizeF = new System.Drawing.SizeF(145F, 22F);
            this.LblRemainValue.StylePriority.UseTextAlignment = false;
            this.LblRemainValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblNoteCaption
            // 
            this.LblNoteCaption.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblNoteCaption.LocationFloat = new DevExpress.Utils.PointFloat(27.2F, 87.00002F);
            this.LblNoteCaption.Multiline = true;
            this.LblNoteCaption.Name = UiStrings.aCI();
            this.LblNoteCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblNoteCaption.SizeF = new System.Drawing.SizeF(95F, 22F);
            this.LblNoteCaption.Text = UiStrings.acB();
            this.LblNoteCaption.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblNoteValue
            // 
            this.LblNoteValue.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 11F);
            this.LblNoteValue.LocationFloat = new DevExpress.Utils.PointFloat(122.2F, 87.00002F);
            this.LblNoteValue.Multiline = true;
            this.LblNoteValue.Name = UiStrings.aCJ();
            this.LblNoteValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;
            this.LblNoteValue.SizeF = new System.Drawing.SizeF(368F, 22F);
            this.LblNoteValue.StylePriority.UseTextAlignment = false;
            this.LblNoteValue.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // FatoraReportA4OfficialEnglish
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail,
            this.ReportHeader,
            this.PageHeader,
            this.ReportFooter});
            this.Font = new DevExpress.Drawing.DXFont(UiStrings.wM(), 10F);
            this.Margins = new DevExpress.Drawing.DXMargins(38F, 38F, 14F, 66.16669F);
            this.PageHeight = 1169;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            this.Version = UiStrings.wm();
            // 
            // Watermark
            // 
            xrWatermark1.Id = UiStrings.wN();
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this.TblDetail)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TblHeader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        /// <summary>
        /// Any amount whose absolute value is at most 0.0001 blanks the label, so 0.00005 and
        /// -0.0001 print nothing. Without a currency name, the base-amount format is used. With a
        /// name, the amount is formatted with that name and a null symbol.
        /// </summary>
        public void SetPrevBalance(decimal prevBalance, string currencyName = null)
        {
            if (Math.Abs(prevBalance) <= 0.0001m)
            {
                LblPrevBalanceValue.Text = string.Empty;
                return;
            }

            LblPrevBalanceValue.Text = string.IsNullOrWhiteSpace(currencyName)
                ? ReportHelpers.FormatBaseAmount(prevBalance)
                : (ReportHelpers.FormatAmountWithLabelAndNote(prevBalance, currencyName, null));
        }

        /// <summary>
        /// Adds three string columns if they are missing. On every row that is not deleted, each
        /// column is then overwritten with the first non-blank value from its own candidate column
        /// list. Deleted rows are skipped because reading their fields throws. A null table is
        /// ignored.
        /// </summary>
        private void EnsureDisplayColumns(DataTable dt)
        {
            if (dt == null)
            {
                return;
            }

            if (!dt.Columns.Contains(UiStrings.aBY()))
            {
                dt.Columns.Add(UiStrings.aBY(), typeof(string));
            }

            if (!dt.Columns.Contains(UiStrings.aBy()))
            {
                dt.Columns.Add(UiStrings.aBy(), typeof(string));
            }

            if (!dt.Columns.Contains(UiStrings.aBZ()))
            {
                dt.Columns.Add(UiStrings.aBZ(), typeof(string));
            }

            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                row[UiStrings.aBY()] = GetFirstText(row, UiStrings.abA(), UiStrings.ItemNameField(), UiStrings.aBz(), UiStrings.MeasureKeyPrefix(), UiStrings.aba());
                row[UiStrings.aBy()] = GetFirstText(row, UiStrings.xF(), UiStrings.QuantityField(), UiStrings.QuantityAltField(), UiStrings.mI());
                row[UiStrings.aBZ()] = GetFirstText(row, UiStrings.HA(), UiStrings.mm(), UiStrings.abB(), UiStrings.zL());
            }
        }

        /// <summary>
        /// Returns the first candidate column that exists, is not DBNull, and is not blank,
        /// trimmed. For example, if column A is DBNull and column B holds " x ", the result is "x".
        /// The result is empty when nothing matches.
        /// </summary>
        private static string GetFirstText(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < columns.Length; i++)
            {
                string columnName = columns[i];
                if (string.IsNullOrWhiteSpace(columnName)
                    || !row.Table.Columns.Contains(columnName)
                    || row[columnName] == DBNull.Value)
                {
                    continue;
                }

                string text = Convert.ToString(row[columnName]) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The first key present decides the result, even if its value converts to 0. Later keys
        /// are not consulted after that.
        /// </summary>
        private static decimal GetDetailKeyDecimal(DataTable dt, params string[] keys)
        {
            if (dt == null || keys == null)
            {
                return 0m;
            }

            foreach (string key in keys)
            {
                if (dt.ExtendedProperties.ContainsKey(key))
                {
                    return ReportHelpers.ConvertToDecimal(dt.ExtendedProperties[key]);
                }
            }
            return 0m;
        }
        /// <summary>
        /// A boxed int is returned directly. Anything else is parsed as an invariant integer, so
        /// "12" gives 12, while "12.5" or a value beyond the int range gives defaultValue.
        /// </summary>
        private static int GetDetailKeyInt(DataTable dt, string key, int defaultValue)
        {
            if (dt == null || string.IsNullOrWhiteSpace(key) || !dt.ExtendedProperties.ContainsKey(key))
            {
                return defaultValue;
            }

            object value = dt.ExtendedProperties[key];
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }

            if (value is int)
            {
                return (int)value;
            }

            int parsed;
            if (int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// Clears the existing expression bindings before adding the single new one, so the cell
        /// ends up bound to columnName only.
        /// </summary>
        private static void SetBinding(XRControl control, string columnName)
        {
            if (control == null)
            {
                return;
            }

            control.ExpressionBindings.Clear();
            control.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), columnName));
        }

        /// <summary>
        /// A non-blank journal code wins over fhRef, and fhRef only counts when it is above 0. For
        /// example, with no code, fhRef 57 and no cost center, the result is aAr() + "57". With
        /// cost center "A", it becomes aAs() + "A" + LB() + that line, or aAs() + "A" alone when
        /// the journal line is empty.
        /// </summary>
        private static string BuildVoucherReferenceLine(long fhRef, string journalEntryCode, string costCenterName)
        {
            string journalLine = !string.IsNullOrWhiteSpace(journalEntryCode)
                ? UiStrings.aAS() + journalEntryCode.Trim()
                : (fhRef > 0 ? UiStrings.aAr() + fhRef.ToString() : string.Empty);
            string costCenterValue = (costCenterName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(costCenterValue))
            {
                return journalLine;
            }

            if (!string.IsNullOrWhiteSpace(journalLine))
            {
                return UiStrings.aAs() + costCenterValue + UiStrings.LB() + journalLine;
            }

            return UiStrings.aAs() + costCenterValue;
        }
    }
}
