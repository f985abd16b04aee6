/*
 * Builds a landscape A5 invoice report from a table of item rows plus invoice header and total
 * values. The constructor fills the company header from application settings. LoadInvoiceData must
 * then be called: it sets the item table as the data source and writes formatted text into header,
 * footer and margin controls, mostly looking controls up by name. It then rebuilds the totals
 * table so that near-zero amounts lose their column, and binds the detail cells to the item
 * columns last. VisibleTotalsCaptions exposes the captions left in the totals table after the most
 * recent load.
 */
using System;
using RalveDor.Classes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;

using App;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using Localization2;

namespace RalveDor.AppReborts.Foater
{
    
    public class FatoraReportA5Ganeral : XtraReport
    {
        private IContainer components;
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;
        private ReportHeaderBand ReportHeader;
        private ReportFooterBand ReportFooter;
        private XRTableCell LblJournalEntryCode;
        private XRTableRow xrTableRowTotalsValues;
        private XRTableCell LblSafy;
        private XRTableCell FhSafy;
        private XRTable xrTableFooterLine;
        private XRTableRow xrTableRowFooterLine;
        private XRTable xrTable1;
        private XRTableRow xrTableRow4;
        private XRTableCell FhWithholding;
        private XRTableCell LblWithholding;
        private XRTableCell TxtWord;
        private XRBarCode FhRef;
        private XRLabel LblNote;
        private PageHeaderBand PageHeader;
        private XRLabel xrLabel3;
        private XRTable xrTable2;
        private XRTableRow xrTableRow2;
        private XRTableCell xrTableCell10;
        private XRTableCell xrTableCell4;
        private XRTableCell xrTableCell9;
        private XRTableCell xrTableCell5;
        private XRTableCell xrTableCell8;
        private XRTableCell xrTableCell1;
        public XRTable TbDetails;
        private XRTableRow xrTableRow1;
        private XRTableCell FbTotal;
        private XRTableCell FbDis;
        private XRTableCell FbQty;
        private XRTableCell FbPrice;
        private XRTableCell FbItem;
        private XRTableCell No;
        private XRTableCell FhTotal;
        private XRTableCell xrTableCell17;
        private XRTableCell FhDis;
        private XRTableCell xrTableCell18;
        private XRTableCell FhDaf;
        private XRTableCell xrTableCell19;
        private XRTableCell FhMotabaqy;
        private XRTableCell xrTableCell20;
        private XRLabel UserName;
        private XRPanel xrPanel1;
        private XRLabel NameReciptNo;
        private XRLabel ReciptNo;
        private XRLabel xrLabel7;
        private XRLabel FhCode;
        private XRLabel FhDate;
        private XRLabel xrLabel4;
        private XRLabel AccName;
        private XRLabel PayType;
        private XRLabel LblAddress;
        private XRLabel LblPhone;
        private XRLabel LblComName;
        private XRLabel ComActivite;
        private XRPictureBox PicLogo;
        private XRTableCell PayType2;

        private readonly CompanyInfo xInFo = new CompanyInfo();
        /// <summary>
        /// Captions of the totals columns kept by the last BindTotalsWithConditionalColumns call.
        /// The list is cleared and refilled on every load, so it only ever describes the latest
        /// invoice.
        /// </summary>
        private readonly List<string> _visibleTotalsCaptions = new List<string>();
        public FatoraReportA5Ganeral()
        {
            InitializeComponent();
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
            LblComName.Text = AppSettings2.Default.ComName;
            ComActivite.Text = AppSettings2.Default.ComActivity;
            LblAddress.Text = AppSettings2.Default.ComAddress;
            UserName.Text = "المستخدم : " + AppSettings2.Default.CurrUserFullName;
            // A phone setting that is null or whitespace prints as an empty string, not as the
            // blank value.
            LblPhone.Text = string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone)
                ? string.Empty
                : AppSettings2.Default.ComPhone;
        }

        /// <summary>
        /// Binds the detail row cells to the item-table columns. Call it after DataSource is set;
        /// LoadInvoiceData does this as its last step.
        /// </summary>
        public void DataBainding()
        {
            BindField(No, "ItemRowNo", true);
            BindField(FbItem, "FbItem");
            BindField(FbQty, "FbQty");
            BindField(FbPrice, "FbPrice");
            BindField(FbDis, "FbDis");
            BindField(FbTotal, "FbTotal");
        }

        /// <summary>
        /// Null controls are ignored. Existing bindings are cleared first, so repeated calls
        /// replace the binding instead of adding another one.
        /// </summary>
        private static void BindField(XRControl field, string expression, bool runningSummary = false)
        {
            if (field == null) return;
            field.ExpressionBindings.Clear();
            field.ExpressionBindings.Add(new ExpressionBinding(
                UiStrings.BindingEventName(), "Text", expression));
            // XRTableCell derives from XRLabel, so the row-number cell passes this check and gets
            // a running summary over the whole report. That summary numbers the rows 1, 2, 3 and
            // so on.
            if (runningSummary && field is XRLabel lbl)
            {
                lbl.Summary = new XRSummary { Running = SummaryRunning.Report };
                lbl.TextAlignment = TextAlignment.MiddleCenter;
                lbl.CanGrow = false;
            }
        }

        public void LoadInvoiceData(
            DataTable invoiceItems,
            DateTime fhDate,
            string fhCode,
            string reciptNo,
            string accName,
            string accPhone,
            string accaddrees,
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
            // Must be set before DataBainding runs at the end of this method so the expression
            // bindings resolve against this table.
            DataSource = invoiceItems;

            string documentCurrency = ReportHelpers.ChooseCurrencyName(CurrName, baseCurrencyName, exchangeRate);
            string baseCurr = ReportHelpers.TrimOrFallback(baseCurrencyName);
            string invCurSym = ReportHelpers.ResolveCurrencySymbol(documentCurrency, documentCurrencySymbol);
            string partyDisplay = ReportHelpers.TrimOrDefault(accName, ZabonName);
            // Prefers the supplied words after StripCurrencyFromNumberWords. If nothing is left,
            // the words are built from fhNet and the document currency.
            string printedAmountWords = ResolveWords(NumberWord, fhNet, documentCurrency);

            FhDate.Text = fhDate.ToString("dd/MM/yyyy");
            FhCode.Text = fhCode ?? string.Empty;
            // A reference of zero or less clears the barcode text rather than encoding 0.
            FhRef.Text = fhRef > 0 ? fhRef.ToString() : string.Empty;
            SetControlText(@"LblJournalEntryCode",
                ReportHelpers.FormatNumberWithCode(fhRef, journalEntryCode, costCenterName));
            // A blank receipt number clears both the value and its caption, so no orphan caption
            // prints.
            if (string.IsNullOrWhiteSpace(reciptNo))
            {
                ReciptNo.Text = string.Empty;
                NameReciptNo.Text = string.Empty;
            }
            else
            {
                ReciptNo.Text = reciptNo.Trim();
                NameReciptNo.Text = @"رقم الفاتورة :";
            }
            PayType.Text = "طريقة الدفع : " + ReportHelpers.ComposePaymentDescription(fhType, fhPayType, documentCurrency);
            AccName.Text = ReportHelpers.JoinLabeledParts(partyDisplay, accPhone, accaddrees);

            FhDaf.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhDaf, documentCurrency, invCurSym);
            FhDis.Text = ReportHelpers.FormatAmountWithLabelAndNote( fhDis, documentCurrency, invCurSym);

            FhTotal.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhTotal, documentCurrency, invCurSym);
            FhMotabaqy.Text = ReportHelpers.FormatAmountWithLabelAndNote(fhMotabaqy, documentCurrency, invCurSym);

            SetControlText(@"FhSafy", ReportHelpers.FormatAmountWithLabelAndNote( fhNet, documentCurrency, invCurSym));
            SetControlText(@"FhEdafy", ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy, documentCurrency, invCurSym));
            SetControlText(@"FhTax", ReportHelpers.FormatAmountWithLabelAndNote(fhTax, documentCurrency, invCurSym));
            SetControlText(@"lblReference", UiStrings.ReferenceColumnCaption());

            // A missing withholding amount counts as 0, which also makes the totals table drop the
            // withholding column.
            var fhWithholdingValue = fhWithholding ?? 0m;
            SetControlText(@"FhWithholding", ReportHelpers.FormatAmountWithLabelAndNote(fhWithholdingValue, documentCurrency, invCurSym));
            SetControlText(@"LblWithholding", ReportHelpers.AppendFormattedAmount(UiStrings.WithholdingHeader(), withholdingPercent));

            SetControlText(@"FhTotalQty", ReportHelpers.FormatAmountInvariant(fhTotalQty));
            SetControlText(@"FhPriceWord", printedAmountWords);
            SetControlText(@"TxtWord", printedAmountWords);

            SetControlText(@"ZabonName", ZabonName ?? string.Empty);
            SetControlText(@"LblPhone2", accPhone ?? string.Empty);
            SetControlText(@"NoteAddress", accaddrees ?? string.Empty);

            SetControlText(@"PayType2", ReportHelpers.IsCardOrTransfer(fhType, fhPayType) ? string.Empty : (fhPayType ?? string.Empty));
            SetControlText(@"LblCurrency", FormatWordLabelNote(documentCurrency, baseCurr, exchangeRate));
            SetControlText(@"FhCache", fhType ?? string.Empty);
            SetControlText(@"FhNote", fhNote ?? string.Empty);
            SetControlText(@"LblMark", partyDisplay);

            // A blank note hides the margin label; otherwise the label shows the prefix followed
            // by the note.
            if (string.IsNullOrWhiteSpace(fhNote))
            {
                LblNote.Text = string.Empty;
                LblNote.Visible = false;
            }
            else
            {
                LblNote.Text = UiStrings.NoteLinePrefix() + fhNote;
                LblNote.Visible = true;
            }
            // Base-currency figures print only when both base amounts are supplied and the
            // document currency differs from the base currency, ignoring case. The exchange rate
            // additionally needs a value. In every other case these controls are set to empty
            // text.
            bool showBaseTotals = fhNetBase.HasValue && fhRemainingBase.HasValue
                && !string.Equals(documentCurrency, baseCurr, StringComparison.OrdinalIgnoreCase);
            SetControlText(@"FhExchangeRate", showBaseTotals && exchangeRate.HasValue
                ? ReportHelpers.FormatAmountNumeric(exchangeRate.Value) : string.Empty);
            SetControlText(@"FhTotalBase", showBaseTotals ? ReportHelpers.FormatAmountWithLabelAndNote(fhNetBase.Value, baseCurr, null) : string.Empty);
            SetControlText(@"FhRemainingBase", showBaseTotals ? ReportHelpers.FormatAmountWithLabelAndNote(fhRemainingBase.Value, baseCurr, null) : string.Empty);
            // Runs after every amount cell has its text, because the rebuild moves these same cell
            // objects between positions and keeps their text.
            BindTotalsWithConditionalColumns(
                fhTotal, fhDis, fhNet, fhDaf, fhWithholdingValue, fhMotabaqy);

            DataBainding();
        }

        /// <summary>عناوين المجاميع المعروضة بعد إخفاء الأعمدة الصفرية.</summary>
        public IReadOnlyList<string> VisibleTotalsCaptions => _visibleTotalsCaptions;

        /// <summary>
        /// Amounts with an absolute value below this threshold count as zero. For example, 0.004 is
        /// hidden and -0.01 is shown.
        /// </summary>
        private const decimal TotalsStripZero = 0.005m;

        /// <summary>
        /// Keeps the total column always, and each other column only when its amount reaches
        /// TotalsStripZero. It then refills both rows of the totals table with the kept caption and
        /// value cells, in matching positions.
        /// </summary>
        private void BindTotalsWithConditionalColumns(
            decimal total,
            decimal discount,
            decimal net,
            decimal previousBalance,
            decimal withholding,
            decimal remaining)
        {
            var columns = new[]
            {
                new
                {
                    Caption = xrTableCell17, Value = FhTotal, Amount = total, Always = true
                },
                new
                {
                    Caption = xrTableCell18, Value = FhDis, Amount = discount, Always = false
                },
                new
                {
                    Caption = LblSafy, Value = FhSafy, Amount = net, Always = false
                },
                new
                {
                    Caption = xrTableCell19, Value = FhDaf, Amount = previousBalance, Always = false
                },
                new
                {
                    Caption = LblWithholding, Value = FhWithholding, Amount = withholding, Always = false
                },
                new
                {
                    Caption = xrTableCell20, Value = FhMotabaqy, Amount = remaining, Always = false
                }
            }
            .Where(col => col.Always || Math.Abs(col.Amount) >= TotalsStripZero)
            .ToList();

            // The table stays in init mode while its cells are removed and re-added. EndInit sits
            // in finally so the table leaves that mode even if a step throws.
            xrTable1.BeginInit();
            try
            {
                xrTableRow4.Cells.Clear();
                xrTableRowTotalsValues.Cells.Clear();
                // Cells are added from the last kept column to the first, so the total ends up
                // last in the row. This matches the right-to-left order of the designer layout:
                // remaining, withholding, previous balance, net, discount, total.
                for (var i = columns.Count - 1; i >= 0; i--)
                {
                    xrTableRow4.Cells.Add(columns[i].Caption);
                    xrTableRowTotalsValues.Cells.Add(columns[i].Value);
                }

                // Every kept column gets the same weight, so with four visible columns each takes
                // a quarter of the table width.
                var weight = 1d;
                foreach (var col in columns)
                {
                    col.Caption.Weight = weight;
                    col.Value.Weight = weight;
                }
            }
            finally
            {
                xrTable1.EndInit();
            }

            _visibleTotalsCaptions.Clear();
            foreach (var col in columns)
                _visibleTotalsCaptions.Add(col.Caption.Text);
        }

        /// <summary>
        /// Cached words win when anything remains after stripping; they get the words prefix only.
        /// Otherwise the amount and currency name are appended to the same prefix by the helper.
        /// </summary>
        private static string ResolveWords(string cachedWords, decimal amount, string currencyDisplayName)
        {
            var fromCache = StripCurrencyFromNumberWords(cachedWords);
            if (!string.IsNullOrWhiteSpace(fromCache))
                return UiStrings.AmountWordsPrefix() + fromCache;

            return ReportHelpers.AppendCurrencyAmount(UiStrings.AmountWordsPrefix(), amount, currencyDisplayName);
        }

        /// <summary>
        /// Null or whitespace input gives an empty string, which makes ResolveWords fall back to
        /// generating the words. Otherwise the trimmed text is checked against each listed currency
        /// phrase in order. On the first phrase it starts with, that phrase and a following "و" are
        /// cut off, and checking stops.
        /// </summary>
        private static string StripCurrencyFromNumberWords(string words)
        {
            if (string.IsNullOrWhiteSpace(words))
                return string.Empty;

            var text = words.Trim();
            foreach (var suffix in new[] { " دينار عراقي", " دولار أمريكي", " دينار كويتي", " ريال سعودي", " يورو", " دولار" })
            {
                if (text.StartsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(suffix.Length).Trim();
                    if (text.StartsWith(@"و"))
                        text = text.Substring(1).Trim();
                    break;
                }
            }

            return text;
        }

        /// <summary>
        /// Returns empty when either currency name is blank or the two names are equal ignoring
        /// case. Otherwise it returns a note naming the base currency, with the rate appended only
        /// when it is greater than zero.
        /// </summary>
        private static string FormatWordLabelNote(string documentCurrency, string baseCurrency, decimal? exchangeRate)
        {
            if (string.IsNullOrWhiteSpace(documentCurrency) || string.IsNullOrWhiteSpace(baseCurrency)
                || string.Equals(documentCurrency, baseCurrency, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            var note = @"المبالغ بالأرقام والكلمات باسم " + baseCurrency;
            if (exchangeRate.HasValue && exchangeRate.Value > 0m)
                note += @" — سعر الصرف: " + ReportHelpers.FormatAmountNumeric(exchangeRate.Value);

            return note;
        }

        /// <summary>
        /// Looks the control up by name, searching nested containers as well. When nothing matches,
        /// the call does nothing, and a null text becomes an empty string.
        /// </summary>
        private void SetControlText(string name, string text)
        {
            var ctl = FindControl(name, true);
            if (ctl != null)
                ctl.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Disposes the designer container, when one exists, before the base report releases its
        /// own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the bands and controls and sets their layout. Each table and the report itself
        /// are wrapped in BeginInit and EndInit so rows and cells are added while initialization is
        /// suspended. The margin heights passed to Margins equal the TopMargin and BottomMargin
        /// band heights set here.
        /// </summary>
        private void InitializeComponent()
        {
            Code128Generator code128Generator1 = new Code128Generator();
            XRSummary xrSummary1 = new XRSummary();
            XRWatermark xrWatermark1 = new XRWatermark();
            this.TopMargin = new TopMarginBand();
            this.BottomMargin = new BottomMarginBand();
            this.xrLabel3 = new XRLabel();
            this.UserName = new XRLabel();
            this.LblNote = new XRLabel();
            this.FhRef = new XRBarCode();
            this.Detail = new DetailBand();
            this.TbDetails = new XRTable();
            this.xrTableRow1 = new XRTableRow();
            this.FbTotal = new XRTableCell();
            this.FbDis = new XRTableCell();
            this.FbQty = new XRTableCell();
            this.FbPrice = new XRTableCell();
            this.FbItem = new XRTableCell();
            this.No = new XRTableCell();
            this.ReportHeader = new ReportHeaderBand();
            this.LblAddress = new XRLabel();
            this.LblPhone = new XRLabel();
            this.LblComName = new XRLabel();
            this.ComActivite = new XRLabel();
            this.PicLogo = new XRPictureBox();
            this.xrPanel1 = new XRPanel();
            this.NameReciptNo = new XRLabel();
            this.ReciptNo = new XRLabel();
            this.xrLabel7 = new XRLabel();
            this.FhCode = new XRLabel();
            this.FhDate = new XRLabel();
            this.xrLabel4 = new XRLabel();
            this.AccName = new XRLabel();
            this.PayType = new XRLabel();
            this.ReportFooter = new ReportFooterBand();
            this.LblJournalEntryCode = new XRTableCell();
            this.xrTableRowTotalsValues = new XRTableRow();
            this.LblSafy = new XRTableCell();
            this.FhSafy = new XRTableCell();
            this.xrTableFooterLine = new XRTable();
            this.xrTableRowFooterLine = new XRTableRow();
            this.xrTable1 = new XRTable();
            this.xrTableRow4 = new XRTableRow();
            this.FhTotal = new XRTableCell();
            this.xrTableCell17 = new XRTableCell();
            this.TxtWord = new XRTableCell();
            this.FhDis = new XRTableCell();
            this.xrTableCell18 = new XRTableCell();
            this.FhDaf = new XRTableCell();
            this.FhWithholding = new XRTableCell();
            this.LblWithholding = new XRTableCell();
            this.xrTableCell19 = new XRTableCell();
            this.FhMotabaqy = new XRTableCell();
            this.xrTableCell20 = new XRTableCell();
            this.PageHeader = new PageHeaderBand();
            this.xrTable2 = new XRTable();
            this.xrTableRow2 = new XRTableRow();
            this.xrTableCell10 = new XRTableCell();
            this.xrTableCell4 = new XRTableCell();
            this.xrTableCell9 = new XRTableCell();
            this.xrTableCell5 = new XRTableCell();
            this.xrTableCell8 = new XRTableCell();
            this.xrTableCell1 = new XRTableCell();
            this.PayType2 = new XRTableCell();
            ((ISupportInitialize)(this.TbDetails)).BeginInit();
            ((ISupportInitialize)(this.xrTable1)).BeginInit();
            ((ISupportInitialize)(this.xrTableFooterLine)).BeginInit();
            ((ISupportInitialize)(this.xrTable2)).BeginInit();
            ((ISupportInitialize)(this)).BeginInit();

            this.TopMargin.HeightF = 9.375F;
            this.TopMargin.Name = "TopMargin";

            this.BottomMargin.Controls.AddRange(new XRControl[] {
                this.xrLabel3,
                this.UserName,
                this.LblNote,
                this.FhRef});
            this.BottomMargin.HeightF = 101.7487F;
            this.BottomMargin.Name = "BottomMargin";

            this.xrLabel3.BackColor = Color.Empty;
            this.xrLabel3.Font = new DXFont(UiStrings.LabelFontFamily(), 10F);
            this.xrLabel3.ForeColor = Color.DimGray;
            this.xrLabel3.LocationFloat = new PointFloat(19.32566F, 42.53101F);
            this.xrLabel3.Multiline = true;
            this.xrLabel3.Name = "xrLabel3";
            this.xrLabel3.Padding = new PaddingInfo(10, 2, 0, 0, 100F);
            this.xrLabel3.RightToLeft = RightToLeft.Yes;
            this.xrLabel3.SizeF = new SizeF(195.9901F, 26.125F);
            this.xrLabel3.StylePriority.UseBackColor = false;
            this.xrLabel3.StylePriority.UseFont = false;
            this.xrLabel3.StylePriority.UseForeColor = false;
            this.xrLabel3.StylePriority.UsePadding = false;
            this.xrLabel3.StylePriority.UseTextAlignment = false;
            this.xrLabel3.Text = UiStrings.FooterCaptionText();
            this.xrLabel3.TextAlignment = TextAlignment.MiddleRight;

            this.UserName.BackColor = Color.Empty;
            this.UserName.Font = new DXFont(UiStrings.LabelFontFamily(), 10F);
            this.UserName.ForeColor = Color.DimGray;
            this.UserName.LocationFloat = new PointFloat(577.3298F, 42.53101F);
            this.UserName.Multiline = true;
            this.UserName.Name = "UserName";
            this.UserName.Padding = new PaddingInfo(2, 10, 0, 0, 100F);
            this.UserName.RightToLeft = RightToLeft.Yes;
            this.UserName.SizeF = new SizeF(179.3234F, 26.125F);
            this.UserName.StylePriority.UseBackColor = false;
            this.UserName.StylePriority.UseFont = false;
            this.UserName.StylePriority.UseForeColor = false;
            this.UserName.StylePriority.UsePadding = false;
            this.UserName.StylePriority.UseTextAlignment = false;
            this.UserName.TextAlignment = TextAlignment.MiddleLeft;

            this.LblNote.AutoWidth = true;
            this.LblNote.Font = new DXFont(UiStrings.LabelFontFamily(), 12F);
            this.LblNote.ForeColor = Color.Chocolate;
            this.LblNote.LocationFloat = new PointFloat(19.32567F, 0F);
            this.LblNote.Multiline = true;
            this.LblNote.Name = "LblNote";
            this.LblNote.Padding = new PaddingInfo(2, 10, 0, 0, 100F);
            this.LblNote.SizeF = new SizeF(737.3275F, 30.53104F);
            this.LblNote.StylePriority.UseFont = false;
            this.LblNote.StylePriority.UseForeColor = false;
            this.LblNote.StylePriority.UsePadding = false;
            this.LblNote.StylePriority.UseTextAlignment = false;
            this.LblNote.TextAlignment = TextAlignment.MiddleCenter;

            this.FhRef.Font = new DXFont(UiStrings.ReportFontFamily(), 9F);
            this.FhRef.ForeColor = Color.Black;
            this.FhRef.LocationFloat = new PointFloat(240.5F, 42.53101F);
            this.FhRef.Module = 1.023622F;
            this.FhRef.Name = "FhRef";
            this.FhRef.Padding = new PaddingInfo(0, 0, 0, 0, 100F);
            this.FhRef.SizeF = new SizeF(300F, 44.52307F);
            this.FhRef.StylePriority.UseFont = false;
            this.FhRef.StylePriority.UseForeColor = false;
            this.FhRef.Symbology = code128Generator1;
            this.FhRef.Text = UiStrings.BarcodeSampleText();
            this.FhRef.TextAlignment = TextAlignment.MiddleCenter;

            this.Detail.Borders = BorderSide.None;
            this.Detail.Controls.AddRange(new XRControl[] {
                this.TbDetails});
            this.Detail.HeightF = 34.375F;
            this.Detail.Name = "Detail";
            this.Detail.StylePriority.UseBorders = false;

            this.TbDetails.BorderColor = Color.DarkGray;
            this.TbDetails.Borders = BorderSide.None;
            this.TbDetails.Font = new DXFont(UiStrings.TableFontFamily(), 10F);
            this.TbDetails.ForeColor = Color.Black;
            this.TbDetails.LocationFloat = new PointFloat(19.32566F, 0F);
            this.TbDetails.Name = "TbDetails";
            this.TbDetails.Padding = new PaddingInfo(2, 4, 0, 0, 100F);
            this.TbDetails.Rows.AddRange(new XRTableRow[] {
                this.xrTableRow1});
            this.TbDetails.SizeF = new SizeF(738.3693F, 34.375F);
            this.TbDetails.StylePriority.UseBorderColor = false;
            this.TbDetails.StylePriority.UseBorders = false;
            this.TbDetails.StylePriority.UseFont = false;
            this.TbDetails.StylePriority.UseForeColor = false;
            this.TbDetails.StylePriority.UsePadding = false;
            this.TbDetails.StylePriority.UseTextAlignment = false;
            this.TbDetails.TextAlignment = TextAlignment.MiddleRight;

            this.xrTableRow1.Cells.AddRange(new XRTableCell[] {
                this.FbTotal,
                this.FbDis,
                this.FbQty,
                this.FbPrice,
                this.FbItem,
                this.No});
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;

            this.FbTotal.Multiline = true;
            this.FbTotal.Name = "FbTotal";
            this.FbTotal.StylePriority.UseTextAlignment = false;
            this.FbTotal.Text = "FbTotal";
            this.FbTotal.TextAlignment = TextAlignment.MiddleCenter;
            this.FbTotal.Weight = 1.1283798756430088D;

            this.FbDis.Multiline = true;
            this.FbDis.Name = "FbDis";
            this.FbDis.StylePriority.UseTextAlignment = false;
            this.FbDis.Text = "FbDis";
            this.FbDis.TextAlignment = TextAlignment.MiddleCenter;
            this.FbDis.Weight = 0.8279636630331297D;

            this.FbQty.Multiline = true;
            this.FbQty.Name = "FbQty";
            this.FbQty.StylePriority.UseTextAlignment = false;
            this.FbQty.Text = "FbQty";
            this.FbQty.TextAlignment = TextAlignment.MiddleCenter;
            this.FbQty.Weight = 0.6509475705005637D;

            this.FbPrice.Multiline = true;
            this.FbPrice.Name = "FbPrice";
            this.FbPrice.StylePriority.UseTextAlignment = false;
            this.FbPrice.Text = "FbPrice";
            this.FbPrice.TextAlignment = TextAlignment.MiddleCenter;
            this.FbPrice.Weight = 0.8301784620881947D;

            this.FbItem.Font = new DXFont(UiStrings.LabelFontFamily(), 11F);
            this.FbItem.Multiline = true;
            this.FbItem.Name = "FbItem";
            this.FbItem.Padding = new PaddingInfo(2, 15, 0, 0, 100F);
            this.FbItem.StylePriority.UseFont = false;
            this.FbItem.StylePriority.UsePadding = false;
            this.FbItem.StylePriority.UseTextAlignment = false;
            this.FbItem.Text = "FbItem";
            this.FbItem.TextAlignment = TextAlignment.MiddleCenter;
            this.FbItem.Weight = 3.107589568688133D;

            this.No.Multiline = true;
            this.No.Name = "No";
            this.No.StylePriority.UseTextAlignment = false;
            xrSummary1.Running = SummaryRunning.Report;
            this.No.Summary = xrSummary1;
            this.No.Text = "No";
            this.No.TextAlignment = TextAlignment.MiddleCenter;
            this.No.Weight = 0.45494132401162557D;

            this.ReportHeader.BorderDashStyle = BorderDashStyle.Solid;
            this.ReportHeader.Controls.AddRange(new XRControl[] {
                this.LblAddress,
                this.LblPhone,
                this.LblComName,
                this.ComActivite,
                this.PicLogo,
                this.xrPanel1,
                this.AccName,
                this.PayType});
            this.ReportHeader.HeightF = 155F;
            this.ReportHeader.Name = "ReportHeader";
            this.ReportHeader.StylePriority.UseBorderDashStyle = false;

            this.LblAddress.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.LblAddress.ForeColor = SystemColors.ActiveCaptionText;
            this.LblAddress.LocationFloat = new PointFloat(160F, 25F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = UiStrings.CompanyAddressLabelName();
            this.LblAddress.Padding = new PaddingInfo(0, 10, 0, 0, 100F);
            this.LblAddress.SizeF = new SizeF(597F, 17F);
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UseForeColor = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = UiStrings.CompanyAddressPlaceholder();
            this.LblAddress.TextAlignment = TextAlignment.MiddleRight;

            this.LblPhone.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.LblPhone.ForeColor = SystemColors.ActiveCaptionText;
            this.LblPhone.LocationFloat = new PointFloat(160F, 42F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = "LblPhone";
            this.LblPhone.Padding = new PaddingInfo(0, 10, 0, 0, 100F);
            this.LblPhone.SizeF = new SizeF(597F, 17F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UseForeColor = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = UiStrings.CompanyPhonePlaceholder();
            this.LblPhone.TextAlignment = TextAlignment.MiddleRight;

            this.LblComName.Font = new DXFont(UiStrings.DefaultFontFamily(), 13F, DXFontStyle.Bold);
            this.LblComName.ForeColor = Color.Black;
            this.LblComName.LocationFloat = new PointFloat(160F, 3F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = UiStrings.CompanyNameLabelName();
            this.LblComName.Padding = new PaddingInfo(0, 10, 0, 0, 100F);
            this.LblComName.SizeF = new SizeF(597F, 22F);
            this.LblComName.StylePriority.UseFont = false;
            this.LblComName.StylePriority.UseForeColor = false;
            this.LblComName.StylePriority.UsePadding = false;
            this.LblComName.StylePriority.UseTextAlignment = false;
            this.LblComName.Text = UiStrings.CompanyNamePlaceholder();
            this.LblComName.TextAlignment = TextAlignment.MiddleRight;

            this.ComActivite.AutoWidth = false;
            this.ComActivite.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.ComActivite.ForeColor = SystemColors.ActiveCaptionText;
            this.ComActivite.LocationFloat = new PointFloat(160F, 59F);
            this.ComActivite.Multiline = true;
            this.ComActivite.Name = UiStrings.CompanyActivityLabelName();
            this.ComActivite.Padding = new PaddingInfo(0, 10, 0, 0, 100F);
            this.ComActivite.SizeF = new SizeF(597F, 17F);
            this.ComActivite.StylePriority.UseFont = false;
            this.ComActivite.StylePriority.UseForeColor = false;
            this.ComActivite.StylePriority.UsePadding = false;
            this.ComActivite.StylePriority.UseTextAlignment = false;
            this.ComActivite.Text = UiStrings.CompanyActivityPlaceholder();
            this.ComActivite.TextAlignment = TextAlignment.MiddleRight;

            this.PicLogo.LocationFloat = new PointFloat(19.32567F, 4F);
            this.PicLogo.Name = UiStrings.CompanyLogoPictureName();
            this.PicLogo.SizeF = new SizeF(130F, 72F);
            this.PicLogo.Sizing = ImageSizeMode.ZoomImage;

            this.xrPanel1.BackColor = Color.FromArgb(243, 243, 242);
            this.xrPanel1.BorderColor = Color.DarkGray;
            this.xrPanel1.Borders = BorderSide.All;
            this.xrPanel1.BorderWidth = 1.5F;
            this.xrPanel1.Controls.AddRange(new XRControl[] {
                this.NameReciptNo,
                this.ReciptNo,
                this.xrLabel7,
                this.FhCode,
                this.FhDate,
                this.xrLabel4});
            this.xrPanel1.LocationFloat = new PointFloat(19.32567F, 106F);
            this.xrPanel1.Name = "xrPanel1";
            this.xrPanel1.SizeF = new SizeF(738.3692F, 44F);
            this.xrPanel1.StylePriority.UseBackColor = false;
            this.xrPanel1.StylePriority.UseBorderColor = false;
            this.xrPanel1.StylePriority.UseBorders = false;
            this.xrPanel1.StylePriority.UseBorderWidth = false;

            this.NameReciptNo.BackColor = Color.Transparent;
            this.NameReciptNo.BorderColor = SystemColors.ActiveCaptionText;
            this.NameReciptNo.Borders = BorderSide.None;
            this.NameReciptNo.Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5F, DXFontStyle.Bold);
            this.NameReciptNo.ForeColor = SystemColors.HotTrack;
            this.NameReciptNo.LocationFloat = new PointFloat(315.3672F, 2F);
            this.NameReciptNo.Multiline = true;
            this.NameReciptNo.Name = "NameReciptNo";
            this.NameReciptNo.Padding = new PaddingInfo(0, 0, 0, 0, 100F);
            this.NameReciptNo.RightToLeft = RightToLeft.Yes;
            this.NameReciptNo.SizeF = new SizeF(191.1759F, 18F);
            this.NameReciptNo.StylePriority.UseBackColor = false;
            this.NameReciptNo.StylePriority.UseBorderColor = false;
            this.NameReciptNo.StylePriority.UseBorders = false;
            this.NameReciptNo.StylePriority.UseFont = false;
            this.NameReciptNo.StylePriority.UseForeColor = false;
            this.NameReciptNo.StylePriority.UsePadding = false;
            this.NameReciptNo.StylePriority.UseTextAlignment = false;
            this.NameReciptNo.Text = UiStrings.ReceiptNoCaption();
            this.NameReciptNo.TextAlignment = TextAlignment.BottomLeft;

            this.ReciptNo.BorderColor = SystemColors.ActiveCaptionText;
            this.ReciptNo.Borders = BorderSide.None;
            this.ReciptNo.Font = new DXFont(UiStrings.TableFontFamily(), 10F);
            this.ReciptNo.ForeColor = SystemColors.HotTrack;
            this.ReciptNo.LocationFloat = new PointFloat(315.3672F, 20F);
            this.ReciptNo.Multiline = true;
            this.ReciptNo.Name = "ReciptNo";
            this.ReciptNo.Padding = new PaddingInfo(0, 0, 0, 0, 100F);
            this.ReciptNo.SizeF = new SizeF(191.1759F, 20F);
            this.ReciptNo.StylePriority.UseBorderColor = false;
            this.ReciptNo.StylePriority.UseBorders = false;
            this.ReciptNo.StylePriority.UseFont = false;
            this.ReciptNo.StylePriority.UseForeColor = false;
            this.ReciptNo.StylePriority.UsePadding = false;
            this.ReciptNo.StylePriority.UseTextAlignment = false;
            this.ReciptNo.TextAlignment = TextAlignment.MiddleRight;

            this.xrLabel7.BackColor = Color.Transparent;
            this.xrLabel7.BorderColor = SystemColors.ActiveCaptionText;
            this.xrLabel7.Borders = BorderSide.None;
            this.xrLabel7.Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5F, DXFontStyle.Bold);
            this.xrLabel7.ForeColor = SystemColors.HotTrack;
            this.xrLabel7.LocationFloat = new PointFloat(537.1934F, 2F);
            this.xrLabel7.Multiline = true;
            this.xrLabel7.Name = "xrLabel7";
            this.xrLabel7.Padding = new PaddingInfo(0, 0, 0, 0, 100F);
            this.xrLabel7.RightToLeft = RightToLeft.Yes;
            this.xrLabel7.SizeF = new SizeF(191.1759F, 18F);
            this.xrLabel7.StylePriority.UseBackColor = false;
            this.xrLabel7.StylePriority.UseBorderColor = false;
            this.xrLabel7.StylePriority.UseBorders = false;
            this.xrLabel7.StylePriority.UseFont = false;
            this.xrLabel7.StylePriority.UseForeColor = false;
            this.xrLabel7.StylePriority.UsePadding = false;
            this.xrLabel7.StylePriority.UseTextAlignment = false;
            this.xrLabel7.Text = UiStrings.InvoiceNoCaption();
            this.xrLabel7.TextAlignment = TextAlignment.BottomLeft;

            this.FhCode.BorderColor = SystemColors.ActiveCaptionText;
            this.FhCode.Borders = BorderSide.None;
            this.FhCode.Font = new DXFont(UiStrings.TableFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhCode.ForeColor = SystemColors.HotTrack;
            this.FhCode.LocationFloat = new PointFloat(537.1934F, 20F);
            this.FhCode.Multiline = true;
            this.FhCode.Name = "FhCode";
            this.FhCode.Padding = new PaddingInfo(0, 0, 0, 0, 100F);
            this.FhCode.SizeF = new SizeF(191.1759F, 20F);
            this.FhCode.StylePriority.UseBorderColor = false;
            this.FhCode.StylePriority.UseBorders = false;
            this.FhCode.StylePriority.UseFont = false;
            this.FhCode.StylePriority.UseForeColor = false;
            this.FhCode.StylePriority.UsePadding = false;
            this.FhCode.StylePriority.UseTextAlignment = false;
            this.FhCode.TextAlignment = TextAlignment.MiddleRight;

            this.FhDate.AutoWidth = true;
            this.FhDate.Borders = BorderSide.None;
            this.FhDate.Font = new DXFont(UiStrings.TableFontFamily(), 10F);
            this.FhDate.ForeColor = SystemColors.HotTrack;
            this.FhDate.LocationFloat = new PointFloat(14.00001F, 20F);
            this.FhDate.Multiline = true;
            this.FhDate.Name = "FhDate";
            this.FhDate.Padding = new PaddingInfo(0, 0, 0, 0, 100F);
            this.FhDate.SizeF = new SizeF(274.512F, 20F);
            this.FhDate.StylePriority.UseBorders = false;
            this.FhDate.StylePriority.UseFont = false;
            this.FhDate.StylePriority.UseForeColor = false;
            this.FhDate.StylePriority.UsePadding = false;
            this.FhDate.StylePriority.UseTextAlignment = false;
            this.FhDate.Text = UiStrings.DatePlaceholder();
            this.FhDate.TextAlignment = TextAlignment.MiddleRight;
            this.FhDate.TextFormatString = UiStrings.DateFormatString();

            this.xrLabel4.Borders = BorderSide.None;
            this.xrLabel4.Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5F, DXFontStyle.Bold);
            this.xrLabel4.ForeColor = SystemColors.HotTrack;
            this.xrLabel4.LocationFloat = new PointFloat(134.8334F, 2F);
            this.xrLabel4.Multiline = true;
            this.xrLabel4.Name = "xrLabel4";
            this.xrLabel4.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel4.SizeF = new SizeF(153.6786F, 18F);
            this.xrLabel4.StylePriority.UseBorders = false;
            this.xrLabel4.StylePriority.UseFont = false;
            this.xrLabel4.StylePriority.UseForeColor = false;
            this.xrLabel4.StylePriority.UseTextAlignment = false;
            this.xrLabel4.Text = UiStrings.DateCaption();
            this.xrLabel4.TextAlignment = TextAlignment.TopRight;

            this.AccName.AutoWidth = true;
            this.AccName.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.AccName.ForeColor = SystemColors.HotTrack;
            this.AccName.LocationFloat = new PointFloat(19.32567F, 80F);
            this.AccName.Multiline = true;
            this.AccName.Name = "AccName";
            this.AccName.Padding = new PaddingInfo(18, 2, 0, 0, 100F);
            this.AccName.SizeF = new SizeF(376.3347F, 23F);
            this.AccName.StylePriority.UseFont = false;
            this.AccName.StylePriority.UseForeColor = false;
            this.AccName.StylePriority.UsePadding = false;
            this.AccName.StylePriority.UseTextAlignment = false;
            this.AccName.Text = UiStrings.AccountNamePlaceholder();
            this.AccName.TextAlignment = TextAlignment.MiddleLeft;

            this.PayType.AutoWidth = true;
            this.PayType.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.PayType.ForeColor = SystemColors.HotTrack;
            this.PayType.LocationFloat = new PointFloat(395.6604F, 80F);
            this.PayType.Multiline = true;
            this.PayType.Name = "PayType";
            this.PayType.Padding = new PaddingInfo(2, 10, 0, 0, 100F);
            this.PayType.SizeF = new SizeF(362.0345F, 23F);
            this.PayType.StylePriority.UseFont = false;
            this.PayType.StylePriority.UseForeColor = false;
            this.PayType.StylePriority.UsePadding = false;
            this.PayType.StylePriority.UseTextAlignment = false;
            this.PayType.Text = UiStrings.PayTypePlaceholder();
            this.PayType.TextAlignment = TextAlignment.MiddleRight;

            this.ReportFooter.Controls.AddRange(new XRControl[] {
                this.xrTableFooterLine,
                this.xrTable1});
            this.ReportFooter.HeightF = 84F;
            this.ReportFooter.Name = "ReportFooter";

            this.xrTable1.ForeColor = Color.Black;
            this.xrTable1.LocationFloat = new PointFloat(19.32562F, 4F);
            this.xrTable1.Name = "xrTable1";
            this.xrTable1.Padding = new PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.Rows.AddRange(new XRTableRow[] {
                this.xrTableRow4,
                this.xrTableRowTotalsValues});
            this.xrTable1.SizeF = new SizeF(737.3276F, 50F);
            this.xrTable1.StylePriority.UseForeColor = false;

            this.xrTableRow4.Cells.AddRange(new XRTableCell[] {
                this.xrTableCell20,
                this.LblWithholding,
                this.xrTableCell19,
                this.LblSafy,
                this.xrTableCell18,
                this.xrTableCell17});
            this.xrTableRow4.Name = "xrTableRow4";
            this.xrTableRow4.Weight = 0.8D;

            this.xrTableRowTotalsValues.Cells.AddRange(new XRTableCell[] {
                this.FhMotabaqy,
                this.FhWithholding,
                this.FhDaf,
                this.FhSafy,
                this.FhDis,
                this.FhTotal});
            this.xrTableRowTotalsValues.Name = "xrTableRowTotalsValues";
            this.xrTableRowTotalsValues.Weight = 1.2D;

            this.xrTableCell20.BackColor = SystemColors.HotTrack;
            this.xrTableCell20.BorderColor = Color.FromArgb(190, 200, 215);
            this.xrTableCell20.Borders = BorderSide.All;
            this.xrTableCell20.BorderWidth = 1F;
            this.xrTableCell20.CanGrow = true;
            this.xrTableCell20.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.xrTableCell20.ForeColor = Color.White;
            this.xrTableCell20.Multiline = true;
            this.xrTableCell20.Name = "xrTableCell20";
            this.xrTableCell20.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.xrTableCell20.RightToLeft = RightToLeft.Yes;
            this.xrTableCell20.StylePriority.UseBackColor = false;
            this.xrTableCell20.StylePriority.UseBorderColor = false;
            this.xrTableCell20.StylePriority.UseBorders = false;
            this.xrTableCell20.StylePriority.UseBorderWidth = false;
            this.xrTableCell20.StylePriority.UseFont = false;
            this.xrTableCell20.StylePriority.UseForeColor = false;
            this.xrTableCell20.StylePriority.UsePadding = false;
            this.xrTableCell20.StylePriority.UseTextAlignment = false;
            this.xrTableCell20.Text = UiStrings.RemainingHeader();
            this.xrTableCell20.TextAlignment = TextAlignment.MiddleCenter;
            this.xrTableCell20.Weight = 1D;

            this.LblWithholding.BackColor = Color.FromArgb(236, 242, 250);
            this.LblWithholding.BorderColor = Color.FromArgb(190, 200, 215);
            this.LblWithholding.Borders = BorderSide.All;
            this.LblWithholding.BorderWidth = 1F;
            this.LblWithholding.CanGrow = true;
            this.LblWithholding.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.LblWithholding.ForeColor = SystemColors.HotTrack;
            this.LblWithholding.Multiline = true;
            this.LblWithholding.Name = "LblWithholding";
            this.LblWithholding.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.LblWithholding.RightToLeft = RightToLeft.Yes;
            this.LblWithholding.StylePriority.UseBackColor = false;
            this.LblWithholding.StylePriority.UseBorderColor = false;
            this.LblWithholding.StylePriority.UseBorders = false;
            this.LblWithholding.StylePriority.UseBorderWidth = false;
            this.LblWithholding.StylePriority.UseFont = false;
            this.LblWithholding.StylePriority.UseForeColor = false;
            this.LblWithholding.StylePriority.UsePadding = false;
            this.LblWithholding.StylePriority.UseTextAlignment = false;
            this.LblWithholding.Text = UiStrings.WithholdingHeader();
            this.LblWithholding.TextAlignment = TextAlignment.MiddleCenter;
            this.LblWithholding.Weight = 1D;

            this.xrTableCell19.BackColor = Color.FromArgb(236, 242, 250);
            this.xrTableCell19.BorderColor = Color.FromArgb(190, 200, 215);
            this.xrTableCell19.Borders = BorderSide.All;
            this.xrTableCell19.BorderWidth = 1F;
            this.xrTableCell19.CanGrow = true;
            this.xrTableCell19.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.xrTableCell19.ForeColor = SystemColors.HotTrack;
            this.xrTableCell19.Multiline = true;
            this.xrTableCell19.Name = "xrTableCell19";
            this.xrTableCell19.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.xrTableCell19.RightToLeft = RightToLeft.Yes;
            this.xrTableCell19.StylePriority.UseBackColor = false;
            this.xrTableCell19.StylePriority.UseBorderColor = false;
            this.xrTableCell19.StylePriority.UseBorders = false;
            this.xrTableCell19.StylePriority.UseBorderWidth = false;
            this.xrTableCell19.StylePriority.UseFont = false;
            this.xrTableCell19.StylePriority.UseForeColor = false;
            this.xrTableCell19.StylePriority.UsePadding = false;
            this.xrTableCell19.StylePriority.UseTextAlignment = false;
            this.xrTableCell19.Text = UiStrings.PreviousBalanceHeader();
            this.xrTableCell19.TextAlignment = TextAlignment.MiddleCenter;
            this.xrTableCell19.Weight = 1D;

            this.LblSafy.BackColor = Color.FromArgb(236, 242, 250);
            this.LblSafy.BorderColor = Color.FromArgb(190, 200, 215);
            this.LblSafy.Borders = BorderSide.All;
            this.LblSafy.BorderWidth = 1F;
            this.LblSafy.CanGrow = true;
            this.LblSafy.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.LblSafy.ForeColor = SystemColors.HotTrack;
            this.LblSafy.Multiline = true;
            this.LblSafy.Name = "LblSafy";
            this.LblSafy.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.LblSafy.RightToLeft = RightToLeft.Yes;
            this.LblSafy.StylePriority.UseBackColor = false;
            this.LblSafy.StylePriority.UseBorderColor = false;
            this.LblSafy.StylePriority.UseBorders = false;
            this.LblSafy.StylePriority.UseBorderWidth = false;
            this.LblSafy.StylePriority.UseFont = false;
            this.LblSafy.StylePriority.UseForeColor = false;
            this.LblSafy.StylePriority.UsePadding = false;
            this.LblSafy.StylePriority.UseTextAlignment = false;
            this.LblSafy.Text = UiStrings.NetAmountHeader();
            this.LblSafy.TextAlignment = TextAlignment.MiddleCenter;
            this.LblSafy.Weight = 1D;

            this.xrTableCell18.BackColor = Color.FromArgb(236, 242, 250);
            this.xrTableCell18.BorderColor = Color.FromArgb(190, 200, 215);
            this.xrTableCell18.Borders = BorderSide.All;
            this.xrTableCell18.BorderWidth = 1F;
            this.xrTableCell18.CanGrow = true;
            this.xrTableCell18.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.xrTableCell18.ForeColor = SystemColors.HotTrack;
            this.xrTableCell18.Multiline = true;
            this.xrTableCell18.Name = "xrTableCell18";
            this.xrTableCell18.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.xrTableCell18.RightToLeft = RightToLeft.Yes;
            this.xrTableCell18.StylePriority.UseBackColor = false;
            this.xrTableCell18.StylePriority.UseBorderColor = false;
            this.xrTableCell18.StylePriority.UseBorders = false;
            this.xrTableCell18.StylePriority.UseBorderWidth = false;
            this.xrTableCell18.StylePriority.UseFont = false;
            this.xrTableCell18.StylePriority.UseForeColor = false;
            this.xrTableCell18.StylePriority.UsePadding = false;
            this.xrTableCell18.StylePriority.UseTextAlignment = false;
            this.xrTableCell18.Text = UiStrings.ItemNameHeader();
            this.xrTableCell18.TextAlignment = TextAlignment.MiddleCenter;
            this.xrTableCell18.Weight = 1D;

            this.xrTableCell17.BackColor = Color.FromArgb(236, 242, 250);
            this.xrTableCell17.BorderColor = Color.FromArgb(190, 200, 215);
            this.xrTableCell17.Borders = BorderSide.All;
            this.xrTableCell17.BorderWidth = 1F;
            this.xrTableCell17.CanGrow = true;
            this.xrTableCell17.Font = new DXFont(UiStrings.DefaultFontFamily(), 9F, DXFontStyle.Bold);
            this.xrTableCell17.ForeColor = SystemColors.HotTrack;
            this.xrTableCell17.Multiline = true;
            this.xrTableCell17.Name = "xrTableCell17";
            this.xrTableCell17.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.xrTableCell17.RightToLeft = RightToLeft.Yes;
            this.xrTableCell17.StylePriority.UseBackColor = false;
            this.xrTableCell17.StylePriority.UseBorderColor = false;
            this.xrTableCell17.StylePriority.UseBorders = false;
            this.xrTableCell17.StylePriority.UseBorderWidth = false;
            this.xrTableCell17.StylePriority.UseFont = false;
            this.xrTableCell17.StylePriority.UseForeColor = false;
            this.xrTableCell17.StylePriority.UsePadding = false;
            this.xrTableCell17.StylePriority.UseTextAlignment = false;
            this.xrTableCell17.Text = UiStrings.ItemCodeHeader();
            this.xrTableCell17.TextAlignment = TextAlignment.MiddleCenter;
            this.xrTableCell17.Weight = 1D;

            this.FhMotabaqy.BorderColor = Color.FromArgb(190, 200, 215);
            this.FhMotabaqy.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
            this.FhMotabaqy.BorderWidth = 1F;
            this.FhMotabaqy.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhMotabaqy.ForeColor = Color.Black;
            this.FhMotabaqy.Multiline = true;
            this.FhMotabaqy.Name = "FhMotabaqy";
            this.FhMotabaqy.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.FhMotabaqy.StylePriority.UseBorderColor = false;
            this.FhMotabaqy.StylePriority.UseBorders = false;
            this.FhMotabaqy.StylePriority.UseBorderWidth = false;
            this.FhMotabaqy.StylePriority.UseFont = false;
            this.FhMotabaqy.StylePriority.UseForeColor = false;
            this.FhMotabaqy.StylePriority.UsePadding = false;
            this.FhMotabaqy.StylePriority.UseTextAlignment = false;
            this.FhMotabaqy.Text = "FhMotabaqy";
            this.FhMotabaqy.TextAlignment = TextAlignment.MiddleCenter;
            this.FhMotabaqy.Weight = 1D;

            this.FhWithholding.BorderColor = Color.FromArgb(190, 200, 215);
            this.FhWithholding.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
            this.FhWithholding.BorderWidth = 1F;
            this.FhWithholding.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhWithholding.ForeColor = Color.Black;
            this.FhWithholding.Multiline = true;
            this.FhWithholding.Name = "FhWithholding";
            this.FhWithholding.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.FhWithholding.StylePriority.UseBorderColor = false;
            this.FhWithholding.StylePriority.UseBorders = false;
            this.FhWithholding.StylePriority.UseBorderWidth = false;
            this.FhWithholding.StylePriority.UseFont = false;
            this.FhWithholding.StylePriority.UseForeColor = false;
            this.FhWithholding.StylePriority.UsePadding = false;
            this.FhWithholding.StylePriority.UseTextAlignment = false;
            this.FhWithholding.TextAlignment = TextAlignment.MiddleCenter;
            this.FhWithholding.Weight = 1D;

            this.FhDaf.BorderColor = Color.FromArgb(190, 200, 215);
            this.FhDaf.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
            this.FhDaf.BorderWidth = 1F;
            this.FhDaf.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhDaf.ForeColor = Color.Black;
            this.FhDaf.Multiline = true;
            this.FhDaf.Name = "FhDaf";
            this.FhDaf.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.FhDaf.StylePriority.UseBorderColor = false;
            this.FhDaf.StylePriority.UseBorders = false;
            this.FhDaf.StylePriority.UseBorderWidth = false;
            this.FhDaf.StylePriority.UseFont = false;
            this.FhDaf.StylePriority.UseForeColor = false;
            this.FhDaf.StylePriority.UsePadding = false;
            this.FhDaf.StylePriority.UseTextAlignment = false;
            this.FhDaf.Text = "FhDaf";
            this.FhDaf.TextAlignment = TextAlignment.MiddleCenter;
            this.FhDaf.Weight = 1D;

            this.FhSafy.BorderColor = Color.FromArgb(190, 200, 215);
            this.FhSafy.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
            this.FhSafy.BorderWidth = 1F;
            this.FhSafy.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhSafy.ForeColor = Color.Black;
            this.FhSafy.Multiline = true;
            this.FhSafy.Name = "FhSafy";
            this.FhSafy.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.FhSafy.StylePriority.UseBorderColor = false;
            this.FhSafy.StylePriority.UseBorders = false;
            this.FhSafy.StylePriority.UseBorderWidth = false;
            this.FhSafy.StylePriority.UseFont = false;
            this.FhSafy.StylePriority.UseForeColor = false;
            this.FhSafy.StylePriority.UsePadding = false;
            this.FhSafy.StylePriority.UseTextAlignment = false;
            this.FhSafy.TextAlignment = TextAlignment.MiddleCenter;
            this.FhSafy.Weight = 1D;

            this.FhDis.BorderColor = Color.FromArgb(190, 200, 215);
            this.FhDis.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
            this.FhDis.BorderWidth = 1F;
            this.FhDis.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhDis.ForeColor = Color.Black;
            this.FhDis.Multiline = true;
            this.FhDis.Name = "FhDis";
            this.FhDis.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.FhDis.StylePriority.UseBorderColor = false;
            this.FhDis.StylePriority.UseBorders = false;
            this.FhDis.StylePriority.UseBorderWidth = false;
            this.FhDis.StylePriority.UseFont = false;
            this.FhDis.StylePriority.UseForeColor = false;
            this.FhDis.StylePriority.UsePadding = false;
            this.FhDis.StylePriority.UseTextAlignment = false;
            this.FhDis.Text = "FhDis";
            this.FhDis.TextAlignment = TextAlignment.MiddleCenter;
            this.FhDis.Weight = 1D;

            this.FhTotal.BorderColor = Color.FromArgb(190, 200, 215);
            this.FhTotal.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
            this.FhTotal.BorderWidth = 1F;
            this.FhTotal.Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5F, DXFontStyle.Bold);
            this.FhTotal.ForeColor = Color.Black;
            this.FhTotal.Multiline = true;
            this.FhTotal.Name = "FhTotal";
            this.FhTotal.Padding = new PaddingInfo(2, 2, 0, 0, 100F);
            this.FhTotal.StylePriority.UseBorderColor = false;
            this.FhTotal.StylePriority.UseBorders = false;
            this.FhTotal.StylePriority.UseBorderWidth = false;
            this.FhTotal.StylePriority.UseFont = false;
            this.FhTotal.StylePriority.UseForeColor = false;
            this.FhTotal.StylePriority.UsePadding = false;
            this.FhTotal.StylePriority.UseTextAlignment = false;
            this.FhTotal.Text = "FhTotal";
            this.FhTotal.TextAlignment = TextAlignment.MiddleCenter;
            this.FhTotal.Weight = 1D;

            this.xrTableFooterLine.LocationFloat = new PointFloat(19.32562F, 58F);
            this.xrTableFooterLine.Name = "xrTableFooterLine";
            this.xrTableFooterLine.Padding = new PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTableFooterLine.Rows.AddRange(new XRTableRow[] {
                this.xrTableRowFooterLine});
            this.xrTableFooterLine.SizeF = new SizeF(737.3276F, 20F);

            this.xrTableRowFooterLine.Cells.AddRange(new XRTableCell[] {
                this.LblJournalEntryCode,
                this.PayType2,
                this.TxtWord});
            this.xrTableRowFooterLine.Name = "xrTableRowFooterLine";
            this.xrTableRowFooterLine.Weight = 1D;

            this.LblJournalEntryCode.CanGrow = true;
            this.LblJournalEntryCode.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            this.LblJournalEntryCode.ForeColor = Color.DimGray;
            this.LblJournalEntryCode.Multiline = true;
            this.LblJournalEntryCode.Name = "LblJournalEntryCode";
            this.LblJournalEntryCode.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            this.LblJournalEntryCode.RightToLeft = RightToLeft.Yes;
            this.LblJournalEntryCode.StylePriority.UseFont = false;
            this.LblJournalEntryCode.StylePriority.UseForeColor = false;
            this.LblJournalEntryCode.StylePriority.UsePadding = false;
            this.LblJournalEntryCode.StylePriority.UseTextAlignment = false;
            this.LblJournalEntryCode.TextAlignment = TextAlignment.MiddleLeft;
            this.LblJournalEntryCode.Weight = 0.25D;

            this.PayType2.CanGrow = true;
            this.PayType2.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            this.PayType2.ForeColor = Color.DimGray;
            this.PayType2.Multiline = true;
            this.PayType2.Name = "LblCurrency";
            this.PayType2.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            this.PayType2.RightToLeft = RightToLeft.Yes;
            this.PayType2.StylePriority.UseFont = false;
            this.PayType2.StylePriority.UseForeColor = false;
            this.PayType2.StylePriority.UsePadding = false;
            this.PayType2.StylePriority.UseTextAlignment = false;
            this.PayType2.TextAlignment = TextAlignment.MiddleCenter;
            this.PayType2.Weight = 0.1D;

            this.TxtWord.CanGrow = true;
            this.TxtWord.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            this.TxtWord.ForeColor = Color.FromArgb(153, 27, 27);
            this.TxtWord.Multiline = true;
            this.TxtWord.Name = "TxtWord";
            this.TxtWord.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            this.TxtWord.RightToLeft = RightToLeft.Yes;
            this.TxtWord.StylePriority.UseFont = false;
            this.TxtWord.StylePriority.UseForeColor = false;
            this.TxtWord.StylePriority.UsePadding = false;
            this.TxtWord.StylePriority.UseTextAlignment = false;
            this.TxtWord.TextAlignment = TextAlignment.MiddleRight;
            this.TxtWord.Weight = 0.65D;

            this.PageHeader.Controls.AddRange(new XRControl[] {
                this.xrTable2});
            this.PageHeader.HeightF = 38.29169F;
            this.PageHeader.Name = "PageHeader";

            this.xrTable2.BackColor = Color.FromArgb(224, 224, 224);
            this.xrTable2.BorderColor = Color.FromArgb(224, 224, 224);
            this.xrTable2.Borders = BorderSide.Bottom;
            this.xrTable2.Font = new DXFont(UiStrings.TableFontFamily(), 11F);
            this.xrTable2.LocationFloat = new PointFloat(19.32566F, 0F);
            this.xrTable2.Name = "xrTable2";
            this.xrTable2.Padding = new PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable2.Rows.AddRange(new XRTableRow[] {
                this.xrTableRow2});
            this.xrTable2.SizeF = new SizeF(738.3693F, 38.29167F);
            this.xrTable2.StylePriority.UseBackColor = false;
            this.xrTable2.StylePriority.UseBorderColor = false;
            this.xrTable2.StylePriority.UseBorders = false;
            this.xrTable2.StylePriority.UseFont = false;
            this.xrTable2.StylePriority.UseTextAlignment = false;
            this.xrTable2.TextAlignment = TextAlignment.MiddleCenter;

            this.xrTableRow2.Cells.AddRange(new XRTableCell[] {
                this.xrTableCell10,
                this.xrTableCell4,
                this.xrTableCell9,
                this.xrTableCell5,
                this.xrTableCell8,
                this.xrTableCell1});
            this.xrTableRow2.Name = "xrTableRow2";
            this.xrTableRow2.Weight = 1D;

            this.xrTableCell10.BackColor = SystemColors.HotTrack;
            this.xrTableCell10.BorderColor = SystemColors.ButtonShadow;
            this.xrTableCell10.Font = new DXFont(UiStrings.DefaultFontFamily(), 11F, DXFontStyle.Bold);
            this.xrTableCell10.ForeColor = Color.White;
            this.xrTableCell10.Multiline = true;
            this.xrTableCell10.Name = "xrTableCell10";
            this.xrTableCell10.StylePriority.UseBackColor = false;
            this.xrTableCell10.StylePriority.UseBorderColor = false;
            this.xrTableCell10.StylePriority.UseFont = false;
            this.xrTableCell10.StylePriority.UseForeColor = false;
            this.xrTableCell10.Text = UiStrings.TotalHeader();
            this.xrTableCell10.Weight = 1.1283798206620572D;

            this.xrTableCell4.BackColor = SystemColors.HotTrack;
            this.xrTableCell4.BorderColor = SystemColors.ButtonShadow;
            this.xrTableCell4.Font = new DXFont(UiStrings.DefaultFontFamily(), 11F, DXFontStyle.Bold);
            this.xrTableCell4.ForeColor = Color.White;
            this.xrTableCell4.Multiline = true;
            this.xrTableCell4.Name = "xrTableCell4";
            this.xrTableCell4.StylePriority.UseBackColor = false;
            this.xrTableCell4.StylePriority.UseBorderColor = false;
            this.xrTableCell4.StylePriority.UseFont = false;
            this.xrTableCell4.StylePriority.UseForeColor = false;
            this.xrTableCell4.Text = UiStrings.ItemNameHeader();
            this.xrTableCell4.Weight = 0.8279640055408791D;

            this.xrTableCell9.BackColor = SystemColors.HotTrack;
            this.xrTableCell9.BorderColor = SystemColors.ButtonShadow;
            this.xrTableCell9.Font = new DXFont(UiStrings.DefaultFontFamily(), 11F, DXFontStyle.Bold);
            this.xrTableCell9.ForeColor = Color.White;
            this.xrTableCell9.Multiline = true;
            this.xrTableCell9.Name = "xrTableCell9";
            this.xrTableCell9.StylePriority.UseBackColor = false;
            this.xrTableCell9.StylePriority.UseBorderColor = false;
            this.xrTableCell9.StylePriority.UseFont = false;
            this.xrTableCell9.StylePriority.UseForeColor = false;
            this.xrTableCell9.Text = UiStrings.QuantityHeader();
            this.xrTableCell9.Weight = 0.6509473618429539D;

            this.xrTableCell5.BackColor = SystemColors.HotTrack;
            this.xrTableCell5.BorderColor = SystemColors.ButtonShadow;
            this.xrTableCell5.Font = new DXFont(UiStrings.DefaultFontFamily(), 11F, DXFontStyle.Bold);
            this.xrTableCell5.ForeColor = Color.White;
            this.xrTableCell5.Multiline = true;
            this.xrTableCell5.Name = "xrTableCell5";
            this.xrTableCell5.StylePriority.UseBackColor = false;
            this.xrTableCell5.StylePriority.UseBorderColor = false;
            this.xrTableCell5.StylePriority.UseFont = false;
            this.xrTableCell5.StylePriority.UseForeColor = false;
            this.xrTableCell5.Text = UiStrings.PriceHeader();
            this.xrTableCell5.Weight = 0.8301785009570308D;

            this.xrTableCell8.BackColor = SystemColors.HotTrack;
            this.xrTableCell8.BorderColor = SystemColors.ButtonShadow;
            this.xrTableCell8.Font = new DXFont(UiStrings.DefaultFontFamily(), 11F, DXFontStyle.Bold);
            this.xrTableCell8.ForeColor = Color.White;
            this.xrTableCell8.Multiline = true;
            this.xrTableCell8.Name = "xrTableCell8";
            this.xrTableCell8.Padding = new PaddingInfo(2, 15, 0, 0, 100F);
            this.xrTableCell8.StylePriority.UseBackColor = false;
            this.xrTableCell8.StylePriority.UseBorderColor = false;
            this.xrTableCell8.StylePriority.UseFont = false;
            this.xrTableCell8.StylePriority.UseForeColor = false;
            this.xrTableCell8.StylePriority.UsePadding = false;
            this.xrTableCell8.StylePriority.UseTextAlignment = false;
            this.xrTableCell8.Text = UiStrings.DescriptionHeader();
            this.xrTableCell8.TextAlignment = TextAlignment.MiddleCenter;
            this.xrTableCell8.Weight = 3.1075895519653387D;

            this.xrTableCell1.BackColor = SystemColors.HotTrack;
            this.xrTableCell1.BorderColor = SystemColors.ButtonShadow;
            this.xrTableCell1.Font = new DXFont(UiStrings.DefaultFontFamily(), 11F, DXFontStyle.Bold);
            this.xrTableCell1.ForeColor = Color.White;
            this.xrTableCell1.Multiline = true;
            this.xrTableCell1.Name = "xrTableCell1";
            this.xrTableCell1.StylePriority.UseBackColor = false;
            this.xrTableCell1.StylePriority.UseBorderColor = false;
            this.xrTableCell1.StylePriority.UseFont = false;
            this.xrTableCell1.StylePriority.UseForeColor = false;
            this.xrTableCell1.Text = UiStrings.NoHeader();
            this.xrTableCell1.Weight = 0.4549418123396466D;

            this.Bands.AddRange(new Band[] {
                this.TopMargin,
                this.BottomMargin,
                this.Detail,
                this.ReportHeader,
                this.ReportFooter,
                this.PageHeader});
            this.DrawWatermark = true;
            this.Font = new DXFont(UiStrings.ReportFontFamily(), 9.75F);
            this.ForeColor = Color.White;
            this.Landscape = true;
            this.Margins = new DXMargins(23F, 23F, 9.375F, 101.7487F);
            this.PageHeight = 583;
            this.PageWidth = 827;
            this.PaperKind = DXPaperKind.A5;
            this.PrinterName = UiStrings.DefaultPrinterName();
            this.Version = UiStrings.ReportDesignerVersion();
            xrWatermark1.Id = UiStrings.WatermarkId();
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
                xrWatermark1});
            ((ISupportInitialize)(this.TbDetails)).EndInit();
            ((ISupportInitialize)(this.xrTable1)).EndInit();
            ((ISupportInitialize)(this.xrTableFooterLine)).EndInit();
            ((ISupportInitialize)(this.xrTable2)).EndInit();
            ((ISupportInitialize)(this)).EndInit();
        }
    }
}
