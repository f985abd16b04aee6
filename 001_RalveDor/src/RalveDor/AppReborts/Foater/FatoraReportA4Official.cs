/*
 * Lays out and fills a right-to-left A4 invoice report built on a DevExpress XtraReport: a company
 * header, a page-repeated column header, one detail row per item and a footer of totals. The
 * constructor runs InitializeComponent first, then writes company data from AppSettings2 into
 * labels that only then exist. LoadInvoiceData normalizes the item table, makes it the DataSource
 * and writes every header and footer label from its arguments. Where an optional argument is null,
 * it falls back to the table's extended properties or to defaults. DataBainding attaches the
 * detail cells' expressions, and SetPrevBalance fills the previous-balance value on its own, apart
 * from LoadInvoiceData.
 */
namespace RalveDor.AppReborts.Foater
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using App;
    using RalveDor.Classes;
    using RalveDor.AppForms.WpfNative;
    using DevExpress.Drawing;
    using DevExpress.XtraPrinting;
    using DevExpress.XtraPrinting.BarCode;
    using DevExpress.XtraReports.UI;


    public class FatoraReportA4Official : XtraReport
    {
        private IContainer components = null;

        //Global Vars
        private readonly CompanyInfo xInfo = new CompanyInfo();

        //Control Vars
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;
        private ReportHeaderBand ReportHeader;
        private PageHeaderBand PageHeader;
        private ReportFooterBand ReportFooter;
        /// <summary>
        /// Written by name lookup in LoadInvoiceData through SetControlText: its Name is set to
        /// ZS() in InitializeComponent, the same key passed there.
        /// </summary>
        private XRLabel LblJournalEntryCode;
        private XRLabel LblFooterPrintedAt;
        private XRPageInfo LblFooterPage;
        private XRLabel LblFooterSystem;
        /// <summary>
        /// The detail band's single table row is printed once for each row of DataSource.
        /// </summary>
        private XRTable TblDetail;
        private XRTableRow TblDetailRow;
        private XRTableCell DNotes;
        private XRTableCell DTotal;
        private XRTableCell DPrice;
        private XRTableCell DPiece;
        private XRTableCell DUnit;
        private XRTableCell DItem;
        private XRTableCell DNo;
        private XRPictureBox PicLogo;
        private XRLabel LblComName;
        private XRLabel LblAddress;
        private XRLabel LblPhone;
        private XRLabel LblInvoiceType;
        private XRLabel LblHeaderDate;
        private XRLabel LblHeaderTime;
        private XRLabel LblHeaderUser;
        private XRLabel LblHeaderPayType;
        private XRLabel LblHeaderCode;
        private XRLabel LblHeaderCustomer;
        private XRLabel LblHeaderCustomerAddress;
        private XRLabel LblHeaderCustomerPhone;
        /// <summary>
        /// This table sits in the page header band, so the column captions repeat on every page.
        /// Its cell weights match TblDetail's, so the columns line up.
        /// </summary>
        private XRTable TblHeader;
        private XRTableRow TblHeaderRow;
        private XRTableCell HNotes;
        private XRTableCell HTotal;
        private XRTableCell HPrice;
        private XRTableCell HPiece;
        private XRTableCell HUnit;
        private XRTableCell HItem;
        private XRTableCell HNo;
        private XRLabel LblTotalCaption;
        private XRLabel LblTotalValue;
        private XRLabel LblAmountWords;
        private XRLabel LblPaidCaption;
        private XRLabel LblPaidValue;
        private XRLabel LblPrevBalanceCaption;
        private XRLabel LblPrevBalanceValue;
        private XRLabel LblRemainCaption;
        private XRLabel LblRemainValue;
        private XRLabel LblNoteCaption;
        private XRLabel LblNoteValue;
        private XRLabel LblLegal;
        private XRLabel LblDiscountValue;
        private XRLabel xrLabel6;
        private XRLabel LblTaxValue;
        private XRLabel xrLabel4;
        /// <summary>
        /// The value half of the withholding pair. This label and LblWithholding are shown or
        /// hidden together by ReportHelpers.SetControlsVisible, depending on the withholding
        /// amount.
        /// </summary>
        private XRLabel FhWithholding;
        private XRLabel LblWithholding;
        private XRLabel LbIExpencevValue;
        /// <summary>
        /// Keeps its design-time text aBW() until LoadInvoiceData replaces it with the text chosen
        /// by the expenses-bearer switch.
        /// </summary>
        private XRLabel xrLabel2;
        private XRLabel LbIAdditionValue;
        private XRLabel xrLabel3;

        /// <summary>
        /// InitializeComponent must come first, because it creates PicLogo and the labels assigned
        /// below; touching them earlier would throw NullReferenceException. A blank or null company
        /// phone leaves only the aBo() prefix in LblPhone.
        /// </summary>
        public FatoraReportA4Official()
        {
            InitializeComponent();
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
            LblComName.Text = AppSettings2.Default.ComName;
            LblAddress.Text = Localization2.UiStrings.aBO() + AppSettings2.Default.ComAddress;
            LblPhone.Text = Localization2.UiStrings.aBo() + (string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone) ? string.Empty : AppSettings2.Default.ComPhone);
            LblFooterSystem.Text = Localization2.UiStrings.Wp();
        }

        /// <summary>
        /// Each detail cell gets exactly one expression binding. SetBinding clears before adding,
        /// so calling this again replaces the bindings instead of stacking them. DNo also carries
        /// the RecordNumber summary set in InitializeComponent.
        /// </summary>
        public void DataBainding()
        {
            //details
            SetBinding(DNo, Localization2.UiStrings.Wf());
            SetBinding(DItem, Localization2.UiStrings.Xl());
            SetBinding(DUnit, Localization2.UiStrings.aBP());
            SetBinding(DPiece, Localization2.UiStrings.aBp());
            SetBinding(DPrice, Localization2.UiStrings.ZP());
            SetBinding(DTotal, Localization2.UiStrings.ZQ());
            SetBinding(DNotes, Localization2.UiStrings.aBQ());
        }

        /// <summary>
        /// Sets DataSource and overwrites every data-dependent header and footer label. Optional
        /// arguments left null are resolved from the item table's extended properties or from fixed
        /// defaults, as traced below.
        /// </summary>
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
            decimal? withholdingPercent = null
            )
        {
            // The normalized table becomes the report's DataSource, so the columns added by
            // PrepareReportRows are available to the detail bindings when the document is built.
            var _reportTable = ReportHelpers.BuildReportTable(invoiceItems, false, false);
            PrepareReportRows(_reportTable);
            DataSource = _reportTable;

            // The customer name comes from accName, with ZabonName handed to TrimOrDefault as the
            // default.
            var _customerName = ReportHelpers.TrimOrDefault(accName, ZabonName);

            // A non-blank CurrName is trimmed and used. Otherwise the currency name is taken from
            // baseCurrencyName through TrimOrFallback. The result also drives the symbol lookup.
            var _currencyName = string.IsNullOrWhiteSpace(CurrName)
                ? ReportHelpers.TrimOrFallback(baseCurrencyName)
                : CurrName.Trim();
            var _currencySymbol = ReportHelpers.ResolveCurrencySymbol(_currencyName, documentCurrencySymbol);
            // An explicit fhExpenses wins. Otherwise the first of the three extended-property keys
            // present on the table supplies the value, and 0 is used when none is present.
            decimal _expenses = fhExpenses ?? ReadExtendedPropertyDecimal(
                _reportTable,
                Localization2.UiStrings.ZR(),
                Localization2.UiStrings.nj(),
                Localization2.UiStrings.nr());
            // An explicit bearer id wins. Otherwise the nk() extended property is read, falling
            // back to 0, which lands in the switch's default branch.
            int _expensesBearerId = expensesBearerId ?? ReadExtendedPropertyInt(
                _reportTable,
                Localization2.UiStrings.nk(),
                0);

            LblInvoiceType.Text = ReportHelpers.ComposePaymentDescription(fhType, fhPayType, _currencyName);
            LblHeaderDate.Text     = Localization2.UiStrings.aBq()  + fhDate.ToString(Localization2.UiStrings.gv());
            LblHeaderTime.Text     = Localization2.UiStrings.aBR()  + MelroliaFormats.FormatTime(fhDate);
            LblHeaderUser.Text     = Localization2.UiStrings.aBr()  + (AppSettings2.Default.CurrUserFullName ?? string.Empty);
            LblHeaderPayType.Text  = ReportHelpers.BuildPaymentMethodLine(fhType, fhPayType, Localization2.UiStrings.aBS());
            LblHeaderCode.Text     = Localization2.UiStrings.aBs()  + (fhCode ?? string.Empty);
            // Looks the label up by its Name string and not through the LblJournalEntryCode field.
            // If no control has that name, nothing is written.
            SetControlText(Localization2.UiStrings.ZS(), ReportHelpers.FormatNumberWithCode(fhRef, journalEntryCode, costCenterName));
            LblHeaderCustomer.Text = Localization2.UiStrings.aBT()  + (_customerName ?? string.Empty);
            LblHeaderCustomerAddress.Text = Localization2.UiStrings.aBt()  + (accAddress ?? string.Empty);
            LblHeaderCustomerPhone.Text   = Localization2.UiStrings.aBU()  + (accPhone   ?? string.Empty);
            LblTotalValue.Text     = ReportHelpers.FormatAmountWithLabelAndNote(fhTotal,    _currencyName, _currencySymbol);
            LblPaidValue.Text      = ReportHelpers.FormatAmountWithLabelAndNote(fhDaf,      _currencyName, _currencySymbol);
            // Only the caption depends on the sign. With fhMotabaqy = -50 the caption is aBV(),
            // and with 0 or 50 it is aBu(). The value label gets the amount as passed, sign
            // included.
            LblRemainCaption.Text  = fhMotabaqy < 0 ? Localization2.UiStrings.aBV() : Localization2.UiStrings.aBu();
            LblRemainValue.Text    = ReportHelpers.FormatAmountWithLabelAndNote(fhMotabaqy, _currencyName, _currencySymbol);
            LblDiscountValue.Text  = ReportHelpers.FormatAmountWithLabelAndNote(fhDis,      _currencyName, _currencySymbol);
            LbIAdditionValue.Text  = ReportHelpers.FormatAmountWithLabelAndNote(fhEdafy,    _currencyName, _currencySymbol);
            LblTaxValue.Text       = ReportHelpers.FormatAmountWithLabelAndNote(fhTax,      _currencyName, _currencySymbol);
            // A null withholding becomes 0. That value is passed to SetControlsVisible with the
            // names Zw() and ZX(), which are the Names given to FhWithholding and LblWithholding,
            // so the amount decides whether that pair shows.
            decimal _fhWithholding = fhWithholding ?? 0m;
            LblWithholding.Text = ReportHelpers.AppendFormattedAmount(Localization2.UiStrings.Yp(), withholdingPercent) + Localization2.UiStrings.aBv();
            FhWithholding.Text  = ReportHelpers.FormatAmountWithLabelAndNote(_fhWithholding,      _currencyName, _currencySymbol);
            ReportHelpers.SetControlsVisible(this, _fhWithholding, new[] { Localization2.UiStrings.Zw(), Localization2.UiStrings.ZX() });
            LbIExpencevValue.Text  = ReportHelpers.FormatAmountWithLabelAndNote(_expenses, _currencyName, _currencySymbol);
            string _expensesBearerText;
            // 1 maps to aBX() and 2 to aBw(). Any other id, including the 0 fallback, maps to
            // aBW(), the same text xrLabel2 carries from design time.
            switch (_expensesBearerId)
            {
                case 1:
                    _expensesBearerText = Localization2.UiStrings.aBX();
                    break;
                case 2:
                    _expensesBearerText = Localization2.UiStrings.aBw();
                    break;
                default:
                    _expensesBearerText = Localization2.UiStrings.aBW();
                    break;
            }
            xrLabel2.Text = _expensesBearerText;
            LblNoteValue.Text      = fhNote ?? string.Empty;
            // Prefers the caller's NumberWord once its known prefixes are stripped. Only when
            // nothing is left is a text built from fhNet and the currency name.
            LblAmountWords.Text    = ResolveAmountWords(NumberWord, fhNet, _currencyName);
            // Stamped with the current clock at load time, not with fhDate, so reloading the same
            // invoice changes this line.
            LblFooterPrintedAt.Text = Localization2.UiStrings.aBx()  + DateTime.Now.ToString(Localization2.UiStrings.Zr()) ;
        }

        /// <summary>
        /// FindControl is called with true, so it searches nested band controls and not just the
        /// report's top level. A null value is written as an empty string.
        /// </summary>
        private void SetControlText(string controlName, string value)
        {
            var _control = FindControl(controlName, true);
            if (_control != null)
                _control.Text = value ?? string.Empty;
        }

        /// <summary>
        /// If the cleaned words are non-blank, they get the ze() prefix. Otherwise the fallback
        /// uses the NE() prefix, which also appears in ResolveSafeAmountWords' remove list, so a
        /// caller text that starts with NE() has it stripped before ze() is added.
        /// </summary>
        private static string ResolveAmountWords(string numberWord, decimal amount, string currencyName)
        {
            var _safeWords = ResolveSafeAmountWords(numberWord);
            if (!string.IsNullOrWhiteSpace(_safeWords))
                return Localization2.UiStrings.ze() + _safeWords;

            return ReportHelpers.AppendCurrencyAmount(Localization2.UiStrings.NE(), amount, currencyName);
        }

        /// <summary>
        /// Strips at most one known prefix, then one character if the rest starts with
        /// ColonSuffix(), and trims. If numberWord equals a prefix exactly, the result is empty, so
        /// ResolveAmountWords falls back to the generated amount text.
        /// </summary>
        private static string ResolveSafeAmountWords(string numberWord)
        {
            if (string.IsNullOrWhiteSpace(numberWord))
                return string.Empty;

            var _words = numberWord.Trim();
            foreach (var _remove in new[]
            {
                Localization2.UiStrings.zf(),
                Localization2.UiStrings.zG(),
                Localization2.UiStrings.zg(),
                Localization2.UiStrings.zH(),
                Localization2.UiStrings.NE(),
                Localization2.UiStrings.zI()
            })
            {
                // Prefixes are tried in array order, case-insensitively. The first match ends the
                // loop, so a later, longer prefix is never tried once an earlier one matches.
                if (!_words.StartsWith(_remove, StringComparison.OrdinalIgnoreCase))
                    continue;

                _words = _words.Substring(_remove.Length).Trim();
                if (_words.StartsWith(Localization2.UiStrings.ColonSuffix()))
                    _words = _words.Substring(1).Trim();
                break;
            }

            return _words;
        }

        /// <summary>
        /// Any amount within 0.0001 of zero blanks the value. For example, 0.00005 gives an empty
        /// label, while -0.5 is formatted. Without a currency name, FormatBaseAmount is used; with
        /// one, the labelled format is used with no symbol. The caption label is left as it is.
        /// </summary>
        public void SetPrevBalance(decimal prevBalance, string currencyName = null)
        {
            if (Math.Abs(prevBalance) <= 0.0001m)
            {
                LblPrevBalanceValue.Text = string.Empty;
            }
            else
            {
                LblPrevBalanceValue.Text = string.IsNullOrWhiteSpace(currencyName)
                    ? ReportHelpers.FormatBaseAmount(prevBalance)
                    : ReportHelpers.FormatAmountWithLabelAndNote(prevBalance, currencyName, null);
            }
        }

        /// <summary>
        /// يوحّد أسماء/أعمدة الصنف والوحدة والملاحظة قبل الربط مع القالب.
        /// </summary>
        private void PrepareReportRows(DataTable table)
        {
            if (table == null)
                return;

            // Adds the three target columns as strings when they are missing, so that the row
            // assignments below cannot fail on an unknown column.
            if (!table.Columns.Contains(Localization2.UiStrings.aBY()))
                table.Columns.Add(Localization2.UiStrings.aBY(), typeof(string));
            if (!table.Columns.Contains(Localization2.UiStrings.aBy()))
                table.Columns.Add(Localization2.UiStrings.aBy(), typeof(string));
            if (!table.Columns.Contains(Localization2.UiStrings.aBZ()))
                table.Columns.Add(Localization2.UiStrings.aBZ(), typeof(string));

            foreach (DataRow _row in table.Rows)
            {
                // Deleted rows are skipped because reading their current values throws
                // DeletedRowInaccessibleException.
                if (_row.RowState == DataRowState.Deleted)
                    continue;

                // Each target column gets the first non-blank value found in its candidate
                // columns, tried in the order listed, or an empty string when none has one.
                _row[Localization2.UiStrings.aBY()] = ReadCell(_row,
                    Localization2.UiStrings.ItemNameField(),
                    Localization2.UiStrings.aBz(),
                    Localization2.UiStrings.abA(),
                    Localization2.UiStrings.MeasureKeyPrefix(),
                    Localization2.UiStrings.aba());
                _row[Localization2.UiStrings.aBy()] = ReadCell(_row,
                    Localization2.UiStrings.xF(),
                    Localization2.UiStrings.QuantityField(),
                    Localization2.UiStrings.QuantityAltField(),
                    Localization2.UiStrings.mI());
                _row[Localization2.UiStrings.aBZ()] = ReadCell(_row,
                    Localization2.UiStrings.HA(),
                    Localization2.UiStrings.mm(),
                    Localization2.UiStrings.abB(),
                    Localization2.UiStrings.zL());
            }
        }

        /// <summary>
        /// Skips candidates whose name is blank, whose column is absent or whose value is DBNull.
        /// For example, columns A = "  " and B = " x " give "x". If no candidate qualifies, the
        /// result is an empty string, never null.
        /// </summary>
        private static string ReadCell(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null)
                return string.Empty;

            foreach (var _column in columns)
            {
                if (string.IsNullOrWhiteSpace(_column) ||
                    !row.Table.Columns.Contains(_column) ||
                    row[_column] == DBNull.Value)
                    continue;

                var _value = Convert.ToString(row[_column]) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(_value))
                    return _value.Trim();
            }

            return string.Empty;
        }
        /// <summary>
        /// The first key that is present wins even if its value converts to 0; later keys are not
        /// consulted. A null table or key list gives 0.
        /// </summary>
        private static decimal ReadExtendedPropertyDecimal(DataTable table, params string[] keys)
        {
            if (table == null || keys == null)
                return 0m;

            foreach (var _key in keys)
            {
                if (table.ExtendedProperties.ContainsKey(_key))
                    return ReportHelpers.ConvertToDecimal(table.ExtendedProperties[_key]);
            }

            return 0m;
        }
        /// <summary>
        /// A bool gives 1 or 0. Other values are formatted and parsed with the invariant culture,
        /// as an integer first and then as a decimal rounded away from zero: "2.5" gives 3, "-2.5"
        /// gives -3, and "1.4" gives 1. A missing key, null, DBNull or unparseable text returns the
        /// fallback.
        /// </summary>
        private static int ReadExtendedPropertyInt(DataTable table, string key, int fallback)
        {
            if (table == null || string.IsNullOrWhiteSpace(key) || !table.ExtendedProperties.ContainsKey(key))
                return fallback;

            var _value = table.ExtendedProperties[key];
            if (_value == null || _value == DBNull.Value)
                return fallback;

            if (_value is bool _boolValue)
                return _boolValue ? 1 : 0;

            var _text = Convert.ToString(_value, CultureInfo.InvariantCulture);
            if (int.TryParse(_text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var _intValue))
                return _intValue;

            if (decimal.TryParse(_text, NumberStyles.Number, CultureInfo.InvariantCulture, out var _decimalValue))
                return (int)Math.Round(_decimalValue, MidpointRounding.AwayFromZero);

            return fallback;
        }


        /// <summary>
        /// A null control is ignored. Clearing first keeps at most one binding per control, with
        /// the event and property names taken from UiStrings.
        /// </summary>
        private static void SetBinding(XRControl control, string expression)
        {
            if (control == null)
                return;

            control.ExpressionBindings.Clear();
            control.ExpressionBindings.Add(new ExpressionBinding(Localization2.UiStrings.BindingEventName(), Localization2.UiStrings.BindingPropertyName(), expression));
        }

        /// <summary>
        /// base.Dispose runs whether or not components was set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Report Design

        /// <summary>
        /// Page is A4 at 827 by 1169 hundredths of an inch, right-to-left, with top and bottom
        /// margins of 14 and 66.17, matching the margin band heights. Both tables start at x = 20
        /// and are 721 wide. Their cell weights, 1.55, 1.25, 1.05, 0.9, 0.95, 2.8 and 0.5 (summing
        /// to 9), are identical, so header and detail columns align. DNo's RecordNumber summary
        /// runs over the whole report and numbers the rows 1, 2, 3 and so on.
        /// </summary>
        private void InitializeComponent()
        {
            XRSummary xrSummary5 = new XRSummary();

            TopMargin = new TopMarginBand();
            BottomMargin = new BottomMarginBand();
            Detail = new DetailBand();
            ReportHeader = new ReportHeaderBand();
            PageHeader = new PageHeaderBand();
            ReportFooter = new ReportFooterBand();
            LblJournalEntryCode = new XRLabel();
            LbIAdditionValue = new XRLabel();
            xrLabel3 = new XRLabel();
            LblLegal = new XRLabel();
            LblFooterPrintedAt = new XRLabel();
            LblFooterPage = new XRPageInfo();
            LblFooterSystem = new XRLabel();
            TblDetail = new XRTable();
            TblDetailRow = new XRTableRow();
            DNotes = new XRTableCell();
            DTotal = new XRTableCell();
            DPrice = new XRTableCell();
            DPiece = new XRTableCell();
            DUnit = new XRTableCell();
            DItem = new XRTableCell();
            DNo = new XRTableCell();
            PicLogo = new XRPictureBox();
            LblComName = new XRLabel();
            LblAddress = new XRLabel();
            LblPhone = new XRLabel();
            LblInvoiceType = new XRLabel();
            LblHeaderDate = new XRLabel();
            LblHeaderTime = new XRLabel();
            LblHeaderUser = new XRLabel();
            LblHeaderPayType = new XRLabel();
            LblHeaderCode = new XRLabel();
            LblHeaderCustomer = new XRLabel();
            LblHeaderCustomerAddress = new XRLabel();
            LblHeaderCustomerPhone = new XRLabel();
            TblHeader = new XRTable();
            TblHeaderRow = new XRTableRow();
            HNotes = new XRTableCell();
            HTotal = new XRTableCell();
            HPrice = new XRTableCell();
            HPiece = new XRTableCell();
            HUnit = new XRTableCell();
            HItem = new XRTableCell();
            HNo = new XRTableCell();
            LblDiscountValue = new XRLabel();
            xrLabel6 = new XRLabel();
            LblTaxValue = new XRLabel();
            xrLabel4 = new XRLabel();
            FhWithholding = new XRLabel();
            LblWithholding = new XRLabel();
            LbIExpencevValue = new XRLabel();
            xrLabel2 = new XRLabel();
            LblTotalCaption = new XRLabel();
            LblTotalValue = new XRLabel();
            LblAmountWords = new XRLabel();
            LblPaidCaption = new XRLabel();
            LblPaidValue = new XRLabel();
            LblPrevBalanceCaption = new XRLabel();
            LblPrevBalanceValue = new XRLabel();
            LblRemainCaption = new XRLabel();
            LblRemainValue = new XRLabel();
            LblNoteCaption = new XRLabel();
            LblNoteValue = new XRLabel();
            ((ISupportInitialize)TblDetail).BeginInit();
            ((ISupportInitialize)TblHeader).BeginInit();
            ((ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            TopMargin.HeightF = 14F;
            TopMargin.Name = Localization2.UiStrings.Wj();
            // 
            // BottomMargin
            // 
            BottomMargin.Controls.AddRange(new XRControl[] { LblLegal, LblFooterPrintedAt, LblFooterPage, LblFooterSystem });
            BottomMargin.HeightF = 66.16669F;
            BottomMargin.Name = Localization2.UiStrings.Wo();
            // 
            // LblLegal
            // 
            LblLegal.Font = new DXFont(Localization2.UiStrings.wM(), 13F, DXFontStyle.Bold);
            LblLegal.LocationFloat = new DevExpress.Utils.PointFloat(18.5F, 0F);
            LblLegal.Multiline = true;
            LblLegal.Name = Localization2.UiStrings.abb();
            LblLegal.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblLegal.SizeF = new SizeF(720F, 22F);
            LblLegal.Text = Localization2.UiStrings.abC();
            LblLegal.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblFooterPrintedAt
            // 
            LblFooterPrintedAt.Font = new DXFont(Localization2.UiStrings.wM(), 9F);
            LblFooterPrintedAt.LocationFloat = new DevExpress.Utils.PointFloat(16F, 32.16669F);
            LblFooterPrintedAt.Multiline = true;
            LblFooterPrintedAt.Name = Localization2.UiStrings.abc();
            LblFooterPrintedAt.SizeF = new SizeF(250F, 18F);
            LblFooterPrintedAt.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblFooterPage
            // 
            LblFooterPage.Font = new DXFont(Localization2.UiStrings.wM(), 9F);
            LblFooterPage.LocationFloat = new DevExpress.Utils.PointFloat(292F, 32.16669F);
            LblFooterPage.Name = Localization2.UiStrings.abD();
            LblFooterPage.PageInfo = PageInfo.NumberOfTotal;
            LblFooterPage.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblFooterPage.SizeF = new SizeF(160F, 18F);
            LblFooterPage.TextAlignment = TextAlignment.MiddleCenter;
            LblFooterPage.TextFormatString = Localization2.UiStrings.PageNumberFormat();
            // 
            // LblFooterSystem
            // 
            LblFooterSystem.Font = new DXFont(Localization2.UiStrings.wM(), 10F);
            LblFooterSystem.LocationFloat = new DevExpress.Utils.PointFloat(463F, 32.16669F);
            LblFooterSystem.Multiline = true;
            LblFooterSystem.Name = Localization2.UiStrings.abd();
            LblFooterSystem.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblFooterSystem.SizeF = new SizeF(276F, 18F);
            LblFooterSystem.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // Detail
            // 
            Detail.Controls.AddRange(new XRControl[] { TblDetail });
            Detail.HeightF = 30F;
            Detail.Name = Localization2.UiStrings.WU();
            // 
            // TblDetail
            // 
            TblDetail.BorderColor = Color.Gray;
            TblDetail.Borders = DevExpress.XtraPrinting.BorderSide.Left
            | DevExpress.XtraPrinting.BorderSide.Right
            | DevExpress.XtraPrinting.BorderSide.Bottom;
            TblDetail.Font = new DXFont(Localization2.UiStrings.wM(), 10F);
            TblDetail.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            TblDetail.Name = Localization2.UiStrings.abE();
            TblDetail.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            TblDetail.Rows.AddRange(new XRTableRow[] { TblDetailRow });
            TblDetail.SizeF = new SizeF(721F, 30F);
            TblDetail.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // TblDetailRow
            // 
            TblDetailRow.Cells.AddRange(new XRTableCell[] { DNotes, DTotal, DPrice, DPiece, DUnit, DItem, DNo });
            TblDetailRow.Name = Localization2.UiStrings.abe();
            TblDetailRow.Weight = 1D;
             
            // DNotes label
            DNotes.Multiline = true;
            DNotes.Name = Localization2.UiStrings.abF();
            DNotes.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            DNotes.TextAlignment = TextAlignment.MiddleCenter;
            DNotes.Weight = 1.55D;
             
            // DTotal label
            DTotal.Multiline = true;
            DTotal.Name = Localization2.UiStrings.abf();
            DTotal.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            DTotal.TextAlignment = TextAlignment.MiddleCenter;
            DTotal.Weight = 1.25D;
             
            // DPrice label
            DPrice.Multiline = true;
            DPrice.Name = Localization2.UiStrings.abG();
            DPrice.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            DPrice.TextAlignment = TextAlignment.MiddleCenter;
            DPrice.Weight = 1.05D;
             
            // DPiece label
            DPiece.Multiline = true;
            DPiece.Name = Localization2.UiStrings.abg();
            DPiece.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            DPiece.TextAlignment = TextAlignment.MiddleCenter;
            DPiece.Weight = 0.9D;
             
            // DUnit label
            DUnit.Multiline = true;
            DUnit.Name = Localization2.UiStrings.abH();
            DUnit.Padding = new PaddingInfo(4, 4, 0, 0, 100F);
            DUnit.TextAlignment = TextAlignment.MiddleCenter;
            DUnit.Weight = 0.95D;
             
            // DItem label
            DItem.Multiline = true;
            DItem.Name = Localization2.UiStrings.abh();
            DItem.Padding = new PaddingInfo(4, 8, 0, 0, 100F);
            DItem.StylePriority.UseTextAlignment = false;
            DItem.TextAlignment = TextAlignment.MiddleCenter;
            DItem.Weight = 2.8D;
             
            // DNo label
            DNo.Multiline = true;
            DNo.Name = Localization2.UiStrings.abI();
            xrSummary5.Func = SummaryFunc.RecordNumber;
            xrSummary5.Running = SummaryRunning.Report;
            DNo.Summary = xrSummary5;
            DNo.TextAlignment = TextAlignment.MiddleCenter;
            DNo.Weight = 0.5D;
            // 
            // ReportHeader
            // 
            ReportHeader.Controls.AddRange(new XRControl[] {
            PicLogo,
            LblComName,
            LblAddress,
            LblPhone,
            LblInvoiceType,
            LblHeaderDate,
            LblHeaderTime,
            LblHeaderUser,
            LblHeaderPayType,
            LblHeaderCode,
            LblHeaderCustomer,
            LblHeaderCustomerAddress,
            LblHeaderCustomerPhone});
            ReportHeader.HeightF = 183F;
            ReportHeader.Name = Localization2.UiStrings.wH();
            // 
            // PicLogo
            // 
            PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            PicLogo.Name = Localization2.UiStrings.CompanyLogoPictureName();
            PicLogo.SizeF = new SizeF(88F, 66F);
            PicLogo.Sizing = ImageSizeMode.ZoomImage;
            // 
            // LblComName
            // 
            LblComName.Font = new DXFont(Localization2.UiStrings.wM(), 28F, DXFontStyle.Bold);
            LblComName.LocationFloat = new DevExpress.Utils.PointFloat(140.7F, 0F);
            LblComName.Multiline = true;
            LblComName.Name = Localization2.UiStrings.CompanyNameLabelName();
            LblComName.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblComName.SizeF = new SizeF(600F, 66F);
            LblComName.Text = Localization2.UiStrings.jh();
            LblComName.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblAddress
            // 
            LblAddress.Font = new DXFont(Localization2.UiStrings.wM(), 12F, DXFontStyle.Bold);
            LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(400.5278F, 75F);
            LblAddress.Multiline = true;
            LblAddress.Name = Localization2.UiStrings.CompanyAddressLabelName();
            LblAddress.SizeF = new SizeF(339.4722F, 20F);
            LblAddress.StylePriority.UseTextAlignment = false;
            LblAddress.Text = Localization2.UiStrings.ib();
            LblAddress.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblPhone
            // 
            LblPhone.Font = new DXFont(Localization2.UiStrings.wM(), 12F, DXFontStyle.Bold);
            LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(20F, 75F);
            LblPhone.Multiline = true;
            LblPhone.Name = Localization2.UiStrings.Wl();
            LblPhone.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblPhone.SizeF = new SizeF(370.9F, 20F);
            LblPhone.StylePriority.UseTextAlignment = false;
            LblPhone.Text = Localization2.UiStrings.aD();
            LblPhone.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblInvoiceType
            // 
            LblInvoiceType.Font = new DXFont(Localization2.UiStrings.wM(), 12F, DXFontStyle.Bold);
            LblInvoiceType.LocationFloat = new DevExpress.Utils.PointFloat(278.75F, 108F);
            LblInvoiceType.Multiline = true;
            LblInvoiceType.Name = Localization2.UiStrings.abi();
            LblInvoiceType.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblInvoiceType.SizeF = new SizeF(233.5418F, 22.00001F);
            LblInvoiceType.Text = Localization2.UiStrings.SimplifiedInvoiceTitle();
            LblInvoiceType.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderDate
            // 
            LblHeaderDate.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderDate.LocationFloat = new DevExpress.Utils.PointFloat(20F, 108F);
            LblHeaderDate.Multiline = true;
            LblHeaderDate.Name = Localization2.UiStrings.abJ();
            LblHeaderDate.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderDate.SizeF = new SizeF(230F, 21.99999F);
            LblHeaderDate.Text = Localization2.UiStrings.abj();
            LblHeaderDate.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderTime
            // 
            LblHeaderTime.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderTime.LocationFloat = new DevExpress.Utils.PointFloat(20F, 132F);
            LblHeaderTime.Multiline = true;
            LblHeaderTime.Name = Localization2.UiStrings.abK();
            LblHeaderTime.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderTime.SizeF = new SizeF(230F, 20F);
            LblHeaderTime.Text = Localization2.UiStrings.abk();
            LblHeaderTime.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderUser
            // 
            LblHeaderUser.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderUser.LocationFloat = new DevExpress.Utils.PointFloat(20F, 154F);
            LblHeaderUser.Multiline = true;
            LblHeaderUser.Name = Localization2.UiStrings.abL();
            LblHeaderUser.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderUser.SizeF = new SizeF(230F, 20F);
            LblHeaderUser.Text = Localization2.UiStrings.abl();
            LblHeaderUser.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderPayType
            // 
            LblHeaderPayType.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderPayType.LocationFloat = new DevExpress.Utils.PointFloat(278.75F, 132F);
            LblHeaderPayType.Multiline = true;
            LblHeaderPayType.Name = Localization2.UiStrings.abM();
            LblHeaderPayType.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderPayType.SizeF = new SizeF(233.5418F, 20F);
            LblHeaderPayType.Text = Localization2.UiStrings.abm();
            LblHeaderPayType.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderCode
            // 
            LblHeaderCode.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderCode.LocationFloat = new DevExpress.Utils.PointFloat(278.75F, 154F);
            LblHeaderCode.Multiline = true;
            LblHeaderCode.Name = Localization2.UiStrings.abN();
            LblHeaderCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderCode.SizeF = new SizeF(233.5418F, 20F);
            LblHeaderCode.Text = Localization2.UiStrings.abn();
            LblHeaderCode.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderCustomer
            // 
            LblHeaderCustomer.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderCustomer.LocationFloat = new DevExpress.Utils.PointFloat(512.2919F, 108F);
            LblHeaderCustomer.Multiline = true;
            LblHeaderCustomer.Name = Localization2.UiStrings.abO();
            LblHeaderCustomer.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderCustomer.SizeF = new SizeF(227.7081F, 21.99999F);
            LblHeaderCustomer.Text = Localization2.UiStrings.abo();
            LblHeaderCustomer.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderCustomerAddress
            // 
            LblHeaderCustomerAddress.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderCustomerAddress.LocationFloat = new DevExpress.Utils.PointFloat(512.2919F, 132F);
            LblHeaderCustomerAddress.Multiline = true;
            LblHeaderCustomerAddress.Name = Localization2.UiStrings.abP();
            LblHeaderCustomerAddress.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderCustomerAddress.SizeF = new SizeF(227.7081F, 20F);
            LblHeaderCustomerAddress.Text = Localization2.UiStrings.abp();
            LblHeaderCustomerAddress.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // LblHeaderCustomerPhone
            // 
            LblHeaderCustomerPhone.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblHeaderCustomerPhone.LocationFloat = new DevExpress.Utils.PointFloat(512.2919F, 154F);
            LblHeaderCustomerPhone.Multiline = true;
            LblHeaderCustomerPhone.Name = Localization2.UiStrings.abQ();
            LblHeaderCustomerPhone.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblHeaderCustomerPhone.SizeF = new SizeF(227.7081F, 20F);
            LblHeaderCustomerPhone.Text = Localization2.UiStrings.abq();
            LblHeaderCustomerPhone.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // PageHeader
            // 
            PageHeader.Controls.AddRange(new XRControl[] { TblHeader });
            PageHeader.HeightF = 33F;
            PageHeader.Name = Localization2.UiStrings.wl();
            // 
            // TblHeader
            // 
            TblHeader.BorderColor = Color.Gray;
            TblHeader.Borders = DevExpress.XtraPrinting.BorderSide.All;
            TblHeader.Font = new DXFont(Localization2.UiStrings.wM(), 10F, DXFontStyle.Bold);
            TblHeader.LocationFloat = new DevExpress.Utils.PointFloat(20F, 0F);
            TblHeader.Name = Localization2.UiStrings.abR();
            TblHeader.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            TblHeader.Rows.AddRange(new XRTableRow[] { TblHeaderRow });
            TblHeader.SizeF = new SizeF(721F, 33F);
            TblHeader.TextAlignment = TextAlignment.MiddleCenter;
            // 
            // TblHeaderRow
            // 
            TblHeaderRow.Cells.AddRange(new XRTableCell[] { HNotes, HTotal, HPrice, HPiece, HUnit, HItem, HNo });
            TblHeaderRow.Name = Localization2.UiStrings.abr();
            TblHeaderRow.Weight = 1D;
            // 
            // HNotes
            // 
            HNotes.Multiline = true;
            HNotes.Name = Localization2.UiStrings.abS();
            HNotes.Text = Localization2.UiStrings.Ha();
            HNotes.Weight = 1.55D;
            // 
            // HTotal
            // 
            HTotal.Multiline = true;
            HTotal.Name = Localization2.UiStrings.abs();
            HTotal.Text = Localization2.UiStrings.abT();
            HTotal.Weight = 1.25D;
            // 
            // HPrice
            // 
            HPrice.Multiline = true;
            HPrice.Name = Localization2.UiStrings.abt();
            HPrice.Text = Localization2.UiStrings.xt();
            HPrice.Weight = 1.05D;
            // 
            // HPiece
            // 
            HPiece.Multiline = true;
            HPiece.Name = Localization2.UiStrings.abU();
            HPiece.Text = Localization2.UiStrings.UnknownUnitText();
            HPiece.Weight = 0.9D;
            // 
            // HUnit
            // 
            HUnit.Multiline = true;
            HUnit.Name = Localization2.UiStrings.abV();
            HUnit.Text = Localization2.UiStrings.XJ();
            HUnit.Weight = 0.95D;
            // 
            // HItem
            // 
            HItem.Multiline = true;
            HItem.Name = Localization2.UiStrings.abv();
            HItem.Text = Localization2.UiStrings.abW();
            HItem.Weight = 2.8D;
            // 
            // HNo
            // 
            HNo.Multiline = true;
            HNo.Name = Localization2.UiStrings.abw();
            HNo.Text = Localization2.UiStrings.NoHeader();
            HNo.Weight = 0.5D;
            // 
            // ReportFooter
            // 
            ReportFooter.Controls.AddRange(new XRControl[] {
            LblJournalEntryCode,
            LbIAdditionValue,
            xrLabel3,
            LblDiscountValue,
            xrLabel6,
            LblTaxValue,
            xrLabel4,
            FhWithholding,
            LblWithholding,
            LbIExpencevValue,
            xrLabel2,
            LblTotalCaption,
            LblTotalValue,
            LblAmountWords,
            LblPaidCaption,
            LblPaidValue,
            LblPrevBalanceCaption,
            LblPrevBalanceValue,
            LblRemainCaption,
            LblRemainValue,
            LblNoteCaption,
            LblNoteValue});
            ReportFooter.HeightF = 216.5417F;
            ReportFooter.Name = Localization2.UiStrings.zs();
            // 
            // LblJournalEntryCode
            // 
            LblJournalEntryCode.Font = new DXFont(Localization2.UiStrings.wM(), 9F, DXFontStyle.Bold);
            LblJournalEntryCode.ForeColor = Color.DimGray;
            LblJournalEntryCode.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 189.5417F);
            LblJournalEntryCode.Multiline = true;
            LblJournalEntryCode.Name = Localization2.UiStrings.ZS();
            LblJournalEntryCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblJournalEntryCode.SizeF = new SizeF(716F, 22F);
            LblJournalEntryCode.StylePriority.UseFont = false;
            LblJournalEntryCode.StylePriority.UseForeColor = false;
            LblJournalEntryCode.StylePriority.UseTextAlignment = false;
            LblJournalEntryCode.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LbIAdditionValue
            // 
            LbIAdditionValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LbIAdditionValue.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 30F);
            LbIAdditionValue.Multiline = true;
            LbIAdditionValue.Name = Localization2.UiStrings.abX();
            LbIAdditionValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LbIAdditionValue.SizeF = new SizeF(145F, 22F);
            LbIAdditionValue.StylePriority.UseTextAlignment = false;
            LbIAdditionValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // xrLabel3
            // 
            xrLabel3.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(172.7F, 30F);
            xrLabel3.Multiline = true;
            xrLabel3.Name = Localization2.UiStrings.WP();
            xrLabel3.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            xrLabel3.SizeF = new SizeF(69F, 22F);
            xrLabel3.Text = Localization2.UiStrings.abx();
            xrLabel3.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblDiscountValue
            // 
            LblDiscountValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblDiscountValue.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 58F);
            LblDiscountValue.Multiline = true;
            LblDiscountValue.Name = Localization2.UiStrings.abY();
            LblDiscountValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblDiscountValue.SizeF = new SizeF(145F, 22F);
            LblDiscountValue.StylePriority.UseTextAlignment = false;
            LblDiscountValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // xrLabel6
            // 
            xrLabel6.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            xrLabel6.LocationFloat = new DevExpress.Utils.PointFloat(172.7F, 58F);
            xrLabel6.Multiline = true;
            xrLabel6.Name = Localization2.UiStrings.aby();
            xrLabel6.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            xrLabel6.SizeF = new SizeF(69F, 22F);
            xrLabel6.Text = Localization2.UiStrings.abZ();
            xrLabel6.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblTaxValue
            // 
            LblTaxValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblTaxValue.LocationFloat = new DevExpress.Utils.PointFloat(245.9F, 58F);
            LblTaxValue.Multiline = true;
            LblTaxValue.Name = Localization2.UiStrings.abz();
            LblTaxValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblTaxValue.SizeF = new SizeF(145F, 22F);
            LblTaxValue.StylePriority.UseTextAlignment = false;
            LblTaxValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // xrLabel4
            // 
            xrLabel4.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(395.2F, 58F);
            xrLabel4.Multiline = true;
            xrLabel4.Name = Localization2.UiStrings.zr();
            xrLabel4.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            xrLabel4.SizeF = new SizeF(95F, 22F);
            xrLabel4.Text = Localization2.UiStrings.aCA();
            xrLabel4.TextAlignment = TextAlignment.MiddleRight;
            // 
            // FhWithholding
            // 
            FhWithholding.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            FhWithholding.LocationFloat = new DevExpress.Utils.PointFloat(245.9F, 115F);
            FhWithholding.Multiline = true;
            FhWithholding.Name = Localization2.UiStrings.Zw();
            FhWithholding.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            FhWithholding.SizeF = new SizeF(145F, 22F);
            FhWithholding.StylePriority.UseTextAlignment = false;
            FhWithholding.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblWithholding
            // 
            LblWithholding.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            LblWithholding.LocationFloat = new DevExpress.Utils.PointFloat(395.2F, 115F);
            LblWithholding.Multiline = true;
            LblWithholding.Name = Localization2.UiStrings.ZX();
            LblWithholding.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblWithholding.SizeF = new SizeF(220F, 22F);
            LblWithholding.StylePriority.UseTextAlignment = false;
            LblWithholding.Text = Localization2.UiStrings.aCa();
            LblWithholding.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LbIExpencevValue
            // 
            LbIExpencevValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LbIExpencevValue.LocationFloat = new DevExpress.Utils.PointFloat(494.6F, 58F);
            LbIExpencevValue.Multiline = true;
            LbIExpencevValue.Name = Localization2.UiStrings.aCB();
            LbIExpencevValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LbIExpencevValue.SizeF = new SizeF(145F, 22F);
            LbIExpencevValue.StylePriority.UseTextAlignment = false;
            LbIExpencevValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // xrLabel2
            // 
            xrLabel2.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(643.5F, 58F);
            xrLabel2.Multiline = true;
            xrLabel2.Name = Localization2.UiStrings.WR();
            xrLabel2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            xrLabel2.SizeF = new SizeF(97F, 22F);
            xrLabel2.Text = Localization2.UiStrings.aBW();
            xrLabel2.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblTotalCaption
            // 
            LblTotalCaption.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            LblTotalCaption.LocationFloat = new DevExpress.Utils.PointFloat(643.5F, 2F);
            LblTotalCaption.Multiline = true;
            LblTotalCaption.Name = Localization2.UiStrings.aCb();
            LblTotalCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblTotalCaption.SizeF = new SizeF(96F, 22F);
            LblTotalCaption.Text = Localization2.UiStrings.aCC();
            LblTotalCaption.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblTotalValue
            // 
            LblTotalValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblTotalValue.LocationFloat = new DevExpress.Utils.PointFloat(494.6F, 2F);
            LblTotalValue.Multiline = true;
            LblTotalValue.Name = Localization2.UiStrings.aCc();
            LblTotalValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblTotalValue.SizeF = new SizeF(146F, 22F);
            LblTotalValue.StylePriority.UseTextAlignment = false;
            LblTotalValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblAmountWords
            // 
            LblAmountWords.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblAmountWords.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 2F);
            LblAmountWords.Multiline = true;
            LblAmountWords.Name = Localization2.UiStrings.aCD();
            LblAmountWords.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblAmountWords.SizeF = new SizeF(466.8F, 22F);
            LblAmountWords.StylePriority.UseTextAlignment = false;
            LblAmountWords.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblPaidCaption
            // 
            LblPaidCaption.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            LblPaidCaption.LocationFloat = new DevExpress.Utils.PointFloat(643.5F, 30F);
            LblPaidCaption.Multiline = true;
            LblPaidCaption.Name = Localization2.UiStrings.aCd();
            LblPaidCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblPaidCaption.SizeF = new SizeF(96F, 22F);
            LblPaidCaption.Text = Localization2.UiStrings.aCE();
            LblPaidCaption.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblPaidValue
            // 
            LblPaidValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblPaidValue.LocationFloat = new DevExpress.Utils.PointFloat(494.6F, 30F);
            LblPaidValue.Multiline = true;
            LblPaidValue.Name = Localization2.UiStrings.aCe();
            LblPaidValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblPaidValue.SizeF = new SizeF(146F, 22F);
            LblPaidValue.StylePriority.UseTextAlignment = false;
            LblPaidValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblPrevBalanceCaption
            // 
            LblPrevBalanceCaption.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            LblPrevBalanceCaption.LocationFloat = new DevExpress.Utils.PointFloat(395.2F, 30F);
            LblPrevBalanceCaption.Multiline = true;
            LblPrevBalanceCaption.Name = Localization2.UiStrings.aCF();
            LblPrevBalanceCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblPrevBalanceCaption.SizeF = new SizeF(95F, 22F);
            LblPrevBalanceCaption.Text = Localization2.UiStrings.aCf();
            LblPrevBalanceCaption.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblPrevBalanceValue
            // 
            LblPrevBalanceValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblPrevBalanceValue.LocationFloat = new DevExpress.Utils.PointFloat(245.9F, 30F);
            LblPrevBalanceValue.Multiline = true;
            LblPrevBalanceValue.Name = Localization2.UiStrings.aCG();
            LblPrevBalanceValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblPrevBalanceValue.SizeF = new SizeF(145F, 22F);
            LblPrevBalanceValue.StylePriority.UseTextAlignment = false;
            LblPrevBalanceValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblRemainCaption
            // 
            LblRemainCaption.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            LblRemainCaption.LocationFloat = new DevExpress.Utils.PointFloat(643.5F, 87F);
            LblRemainCaption.Multiline = true;
            LblRemainCaption.Name = Localization2.UiStrings.aCg();
            LblRemainCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblRemainCaption.SizeF = new SizeF(95F, 22F);
            LblRemainCaption.Text = Localization2.UiStrings.aCH();
            LblRemainCaption.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblRemainValue
            // 
            LblRemainValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblRemainValue.LocationFloat = new DevExpress.Utils.PointFloat(494.2F, 87F);
            LblRemainValue.Multiline = true;
            LblRemainValue.Name = Localization2.UiStrings.aCh();
            LblRemainValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblRemainValue.SizeF = new SizeF(145F, 22F);
            LblRemainValue.StylePriority.UseTextAlignment = false;
            LblRemainValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // LblNoteCaption
            // 
            LblNoteCaption.Font = new DXFont(Localization2.UiStrings.wM(), 11F, DXFontStyle.Bold);
            LblNoteCaption.LocationFloat = new DevExpress.Utils.PointFloat(395.2F, 87F);
            LblNoteCaption.Multiline = true;
            LblNoteCaption.Name = Localization2.UiStrings.aCI();
            LblNoteCaption.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblNoteCaption.SizeF = new SizeF(95F, 22F);
            LblNoteCaption.Text = Localization2.UiStrings.aCi();
            LblNoteCaption.TextAlignment = TextAlignment.MiddleRight;
            // 
            // LblNoteValue
            // 
            LblNoteValue.Font = new DXFont(Localization2.UiStrings.wM(), 11F);
            LblNoteValue.LocationFloat = new DevExpress.Utils.PointFloat(23.8F, 87F);
            LblNoteValue.Multiline = true;
            LblNoteValue.Name = Localization2.UiStrings.aCJ();
            LblNoteValue.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            LblNoteValue.SizeF = new SizeF(368F, 22F);
            LblNoteValue.StylePriority.UseTextAlignment = false;
            LblNoteValue.TextAlignment = TextAlignment.MiddleLeft;
            // 
            // Bands
            // 
            Bands.AddRange(new Band[] { TopMargin, BottomMargin, Detail, ReportHeader, PageHeader, ReportFooter });
            Font = new DXFont(Localization2.UiStrings.wM(), 10F);
            Margins = new DevExpress.Drawing.DXMargins(38F, 38F, 14F, 66.16669F);
            PageHeight = 1169;
            PageWidth = 827;
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            Version = Localization2.UiStrings.wm();
            ((ISupportInitialize)TblDetail).EndInit();
            ((ISupportInitialize)TblHeader).EndInit();
            ((ISupportInitialize)(this)).EndInit();
        }
        #endregion

    }

}
