/*
 * Builds a printable A4 invoice in code with DevExpress XtraReports. BindData resolves the invoice
 * kind, palette and currency from an InvoicePrintContext, turns the item DataTable into a table of
 * strings, and fills plain fields for the company, header and totals. BuildLayout creates the
 * bands and controls from those fields, and ApplyContent positions everything from the printable
 * width, again on each BeforePrint. Positions are in hundredths of an inch from the left edge, and
 * text is measured with GDI+ at 100 dpi so it matches that unit. The report footer band is kept
 * across repeated BindData calls: only controls recorded as its own are swapped, and the footer's
 * other controls are shifted along with the own content.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using App;
using RalveDor.Classes;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Shape;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReborts.Foater
{
    /// <summary>A4 invoice report whose layout is built in code.</summary>
    public sealed class FatoraReportA4Modern : XtraReport
    {
        public const string TemplateCode = "FatoraReportA4Modern";
        private const string FontName = "Cairo";
        /// <summary>
        /// Treats amounts below half a cent as zero, see HasAmount.
        /// </summary>
        private const decimal Epsilon = 0.005m;
        private ModernInvoiceKind _kind;
        private Image _logoImage;
        /// <summary>
        /// Layout sizes below are in hundredths of an inch, the report unit set in the constructor.
        /// Several are also reused as plain offsets or minimums in the layout code, for example
        /// TableRowHeight as a minimum label width.
        /// </summary>
        private const float LogoSize = 176f;
        private const float CompanyLineHeight = 52f;
        private const float ActivityHeight = 34f;
        private const float ContactHeight = 31f;
        private const float ContactIcon = 22f;
        private const float RuleThickness = 3.5f;
        private const float InfoBoxMinHeight = 107f;
        private const float InfoIcon = 34f;
        private const float TableHeadHeight = 46f;
        private const float TableRowHeight = 40f;
        private const float TotalsRowHeight = 36f;
        private const float FinalRowHeight = 54f;
        private const float NoteMinHeight = 104f;
        private const float NoteIcon = 70f;
        private const float WavesHeight = 116f;
        /// <summary>
        /// Column weights for the item table, from the total column to the row-number column. They
        /// sum to 957, and CreateTotalsTable reuses ColTotal, ColPrice and a 608 weight (110 + 426
        /// + 72) so the totals cells line up under the same columns.
        /// </summary>
        private const float ColTotal = 177f;
        private const float ColPrice = 172f;
        private const float ColQty = 110f;
        private const float ColItem = 426f;
        private const float ColNo = 72f;
        /// <summary>
        /// Fractions of the body width at which the info box is split. The date column ends at
        /// about 27.5% and the number column at about 56.2%, leaving the rest for the party column;
        /// with a 757-wide body the separators fall at about 207.9 and 425.2.
        /// </summary>
        private const float InfoDateShare = 0.2746114f;
        private const float InfoNumberShare = 0.28704664f;
        private ReportHeaderBand _headerBand;
        private GroupHeaderBand _tableHeadBand;
        private DetailBand _detailBand;
        private ReportFooterBand _footerBand;
        private PageFooterBand _pageFooterBand;
        private XRLabel _lblCompany;
        private XRLabel _lblActivity;
        private XRShape _logoFrame;
        private XRPictureBox _logoBox;
        private XRLabel _ruleLeft;
        private XRLabel _ruleRight;
        private XRShape _pillFrame;
        private XRLabel _pillText;
        private XRShape _infoFrame;
        private XRLabel _infoSepA;
        private XRLabel _infoSepB;
        private XRPictureBox _partyIcon;
        private XRPictureBox _numberIcon;
        private XRPictureBox _dateIcon;
        private XRLabel _partyCaption;
        private XRLabel _partyText;
        private XRLabel _numberCaption;
        private XRLabel _numberText;
        private XRLabel _dateCaption;
        private XRLabel _dateText;
        private XRTable _headTable;
        private XRTable _rowTable;
        private XRLabel _lblWords;
        private XRLabel _lblMeta;
        private XRShape _noteFrame;
        private XRPictureBox _noteIcon;
        private XRLabel _lblNote;
        private XRPictureBox _wavesBox;
        private XRPageInfo _pageInfo;
        /// <summary>
        /// These defaults keep both fields non-null before BindData runs, and BindData replaces
        /// both.
        /// </summary>
        private InvoicePrintContext _context = new InvoicePrintContext();
        private ModernInvoicePalette _palette = FatoraReportA4ModernTheme.Palettes[0];
        private string _docCurrency = string.Empty;
        private string _currencySymbol = string.Empty;
        private string _companyName = string.Empty;
        private string _activity = string.Empty;
        private readonly List<ContactLine> _contactLines = new List<ContactLine>();
        private string _title = string.Empty;
        private string _partyLabel = string.Empty;
        private string _partyValue = string.Empty;
        private string _numberLabel = string.Empty;
        private string _numberValue = string.Empty;
        private string _dateValue = string.Empty;
        private readonly List<TotalsLine> _totalsLines = new List<TotalsLine>();
        private string _wordsText = string.Empty;
        private string _metaText = string.Empty;
        private string _noteText = string.Empty;
        /// <summary>
        /// Body width the waves image was last rendered for. -1 means none yet, which forces
        /// LayoutPageFooter to render it.
        /// </summary>
        private float _wavesWidth = -1f;
        /// <summary>
        /// Controls this class placed in the footer band, so BuildLayout can remove only these and
        /// LayoutFooter can tell them apart from any other footer controls.
        /// </summary>
        private readonly HashSet<XRControl> _ownFooterControls = new HashSet<XRControl>();
        /// <summary>
        /// Bottom of this class's footer content from the previous LayoutFooter run. It stays -1
        /// until the first run, so the first layout moves no other controls.
        /// </summary>
        private float _footerOwnBottom = -1f;

        /// <summary>Sets page setup, font, direction and the before-print handler.</summary>
        public FatoraReportA4Modern()
        {
            // RightToLeft is inherited by controls for text direction, while RightToLeftLayout.No
            // keeps control positions unmirrored. The X values computed in the layout methods are
            // therefore taken literally from the left edge.
            ReportUnit = ReportUnit.HundredthsOfAnInch;
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            // Margins are left, right, top, bottom; ApplyContent subtracts the 70 units of side
            // margin from the page width.
            Margins = new DXMargins(35f, 35f, 28f, 20f);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = RightToLeftLayout.No;
            Font = new DXFont(FontName, 11f);
            // The handler reruns the positioning at print time, see OnBeforePrint.
            BeforePrint += OnBeforePrint;
        }

        /// <summary>Merges the item table with company and customer display projections.</summary>
        public void BindData(DataTable items, InvoicePrintContext context)
        {
            // A null context falls back to an empty one, so every later step can read its members.
            // The palette must be resolved before BuildLayout, because icons and shapes read it,
            // and the currency symbol before TransformItemsTable appends it to prices.
            _context = context ?? new InvoicePrintContext();
            _kind = FatoraReportA4ModernTheme.ResolveKind(_context);
            _palette = FatoraReportA4ModernTheme.ResolvePalette(_kind);
            _docCurrency = ReportHelpers.ChooseCurrencyName(_context.CurrencyName, null, null);
            _currencySymbol = ReportHelpers.ResolveCurrencySymbol(_docCurrency, _context.CurrencySymbol);
            DataSource = TransformItemsTable(items, _currencySymbol);
            // The model builders only fill fields, and BuildLayout then reads all of them.
            // BuildHeaderModel must run before BuildTotalsModel because the latter appends the
            // payment text to _title.
            BuildCompanyModel();
            BuildHeaderModel();
            BuildTotalsModel();
            BuildLayout();
            ApplyContent();
        }

        private void BuildCompanyModel()
        {
            // Each company value prefers MelroliaCompanyIdentity and falls back to the context
            // through FirstText, so blank values are skipped and kept values are trimmed.
            string name = FirstText(RalveDor.Classes.MelroliaCompanyIdentity.NameOrEmpty, _context.CompanyName);
            // A blank name is replaced by a fixed placeholder, so the company line is never empty.
            _companyName = string.IsNullOrWhiteSpace(name) ? "مؤسسة الأمثلة التجارية" : name;
            _activity = FirstText(RalveDor.Classes.MelroliaCompanyIdentity.Activity, _context.CompanyActivity);

            _contactLines.Clear();
            string phone = FirstText(RalveDor.Classes.MelroliaCompanyIdentity.Phone, _context.CompanyPhone);
            string mail = FirstText(RalveDor.Classes.MelroliaCompanyIdentity.Email, _context.CompanyEmail);
            string address = FirstText(RalveDor.Classes.MelroliaCompanyIdentity.Address, _context.CompanyAddress);
            // Only non-empty contacts become lines, so the list holds zero to three entries in
            // phone, mail, address order. LayoutHeader stacks them in this order and gives the
            // first one a different offset.
            if (phone.Length > 0) _contactLines.Add(new ContactLine { Icon = IconKind.Phone, Text = "الجوال: " + phone });
            if (mail.Length > 0) _contactLines.Add(new ContactLine { Icon = IconKind.Mail, Text = "البريد: " + mail });
            if (address.Length > 0) _contactLines.Add(new ContactLine { Icon = IconKind.Pin, Text = address });

            // The context logo wins over the identity logo. If both are null, the header is laid
            // out without a logo block.
            _logoImage = _context.CompanyLogo ?? RalveDor.Classes.MelroliaCompanyIdentity.Logo();
        }

        private void BuildHeaderModel()
        {
            ModernInvoiceKindInfo info = FatoraReportA4ModernTheme.Info(_kind);
            _title = FatoraReportA4ModernTheme.ResolveTitle(_kind, _context.SaleModeID, _context.PayTypeId);
            _partyLabel = info.PartyLabel;
            _numberLabel = info.NumberLabel;

            // Party and number fall back through several context fields and end on a fixed
            // placeholder, so the info box never shows an empty value.
            _partyValue = FirstText(_context.CustomerName, _context.OrderCustomerName, _context.PosNo);
            if (_partyValue.Length == 0) _partyValue = "غير محدد";

            _numberValue = FirstText(_context.InvoiceCode, _context.InvoiceReference);
            if (_numberValue.Length == 0) _numberValue = "غير محدد";

            // An unset date (DateTime.MinValue) prints as the current time rather than year 1. The
            // time part uses the invariant short time pattern, so 14:05 prints as "14:05".
            DateTime date = _context.InvoiceDate == DateTime.MinValue ? DateTime.Now : _context.InvoiceDate;
            _dateValue = RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(date)
                         + " "
                         + date.ToString("t", CultureInfo.InvariantCulture);
        }

        private void BuildTotalsModel()
        {
            // sums is used here only to resolve the payment text. The rows and the due amount come
            // from BuildTotals.
            InvoiceTotals sums = MelroliaInvoiceLegacyReportBinder.ComputeTotals(_context);
            decimal due;
            bool hasCreditAlert;
            List<ModernTotalsEntry> entries = FatoraReportA4ModernTheme.BuildTotals(_context, out due, out hasCreditAlert);

            // Each entry's amount is formatted to text now, so the footer tables hold only
            // strings.
            _totalsLines.Clear();
            foreach (ModernTotalsEntry entry in entries)
                _totalsLines.Add(CreateTotalsLine(entry.Field, entry.Caption, entry.Amount, entry.IsFinal));

            // The amount in words appears only when BuildTotals flags a credit alert and the due
            // amount is not near zero. The absolute value is spelled, so a due of -250 is written
            // as 250.
            _wordsText = hasCreditAlert && HasAmount(due) ? "المبلغ كتابة: " + CurrencyFormatter.FormatAmountInWords(Math.Abs(due), _docCurrency) : string.Empty;

            List<string> meta = new List<string>();
            string payment = ResolvePayment(sums);
            // The payment label goes into the title pill: a title T becomes T, a dash, then the
            // label. An empty result leaves the title unchanged.
            if (payment.Length > 0) _title = _title + " — " + payment;
            _metaText = string.Join("  •  ", meta);
            _noteText = FirstText(_context.InvoiceNote, _context.OrderNotes);
        }

        private static bool HasAmount(decimal value)
        {
            // 0.004 gives false; 0.005 and -0.005 give true.
            return Math.Abs(value) >= Epsilon;
        }

        private TotalsLine CreateTotalsLine(ModernTotalsField field, string caption, decimal amount, bool isFinal)
        {
            return new TotalsLine
            {
                Field = field,
                Caption = caption,
                Amount = ReportHelpers.FormatAmountWithLabelAndNote(amount, _docCurrency, _context.CurrencySymbol),
                IsFinal = isFinal
            };
        }

        /// <summary>
        /// Quotations, purchase orders and card or transfer payments get no payment label.
        /// Otherwise the context's PayTypeId is used, or else the id parsed from the pay type name.
        /// </summary>
        private string ResolvePayment(InvoiceTotals sums)
        {
            if (_kind == ModernInvoiceKind.Quotation || _kind == ModernInvoiceKind.PurchaseOrder) return string.Empty;
            if (ReportHelpers.IsCardOrTransfer(_context.InvoiceTypeName, _context.PayTypeName)) return string.Empty;
            int type = _context.PayTypeId ?? ParsePaymentName(_context.PayTypeName);
            // Ids outside 0..2 are recomputed from the remaining and paid amounts, each clamped at
            // zero first. This includes the -1 and 3 that ParsePaymentName can return.
            if (type < 0 || type > 2)
                type = InvoiceTotalsComputation.ResolvePayTypeId(new InvoiceTotalsComputation.Output
                {
                    Remaining = Math.Max(0m, sums.Remaining),
                    PaidAccounting = Math.Max(0m, _context.PaidAmount)
                });
            // 0 and 1 map to their own labels. Every other value, whether 2 or anything the
            // fallback returns, is shown with the partial label.
            switch (type)
            {
                case 0: return "نقدي";
                case 1: return "آجل";
                default: return "جزئي";
            }
        }

        private static int ParsePaymentName(string value)
        {
            // Matches the trimmed name exactly and case-sensitively against known labels. A null
            // name becomes empty and, like any unknown text, yields -1.
            string t = (value ?? string.Empty).Trim();
            if (t == "نقداً" || t == "نقدي" || t == "Cash") return 0;
            if (t == "آجل") return 1;
            if (t == "جزئي" || t == "مدفوع جزئيًا") return 2;
            if (t == "دفعة مقدمة") return 3;
            return -1;
        }

        private static DataTable TransformItemsTable(DataTable source, string currencySymbol)
        {
            // Builds a table of string columns only, matching the [RowNo], [ItemName],
            // [Quantities], [Rate] and [TheTotal] expressions of the detail cells. A null source
            // still returns this empty schema, so the bindings resolve and no rows print.
            DataTable transformed = new DataTable("CustomerItems");
            transformed.Columns.Add("RowNo", typeof(string));
            transformed.Columns.Add("ItemName", typeof(string));
            transformed.Columns.Add("Quantities", typeof(string));
            transformed.Columns.Add("Rate", typeof(string));
            transformed.Columns.Add("TheTotal", typeof(string));
            if (source == null) return transformed;

            // The symbol is appended after a space to the price and total: rate "12.50" with
            // symbol "$" gives "12.50 $". A blank symbol adds nothing.
            string suffix = string.IsNullOrWhiteSpace(currencySymbol) ? string.Empty : " " + currencySymbol.Trim();
            // Counts only rows actually copied, so skipped rows leave no gap in the numbering.
            int row = 1;
            foreach (DataRow sourceRow in source.Rows)
            {
                // Deleted and detached rows are skipped, so they are neither printed nor numbered.
                if (sourceRow == null || sourceRow.RowState == DataRowState.Deleted || sourceRow.RowState == DataRowState.Detached) continue;
                // Each value prefers the ready-made text column. Only when that text is empty does
                // it format a decimal from the listed source columns, tried in order.
                string total = ReportHelpers.GetRowText(sourceRow, new[] { "TheTotal" });
                if (total.Length == 0) total = ReportHelpers.FormatBaseAmount(ReportHelpers.GetRowDecimal(sourceRow, new[] { "PosTotal", "InvoiceTotal" }));
                string rate = ReportHelpers.GetRowText(sourceRow, new[] { "Rate" });
                if (rate.Length == 0) rate = ReportHelpers.FormatBaseAmount(ReportHelpers.GetRowDecimal(sourceRow, new[] { "UnitPrice" }));
                string quantities = ReportHelpers.GetRowText(sourceRow, new[] { "Quantities" });
                if (quantities.Length == 0) quantities = ReportHelpers.FormatAmountInvariant(ReportHelpers.GetRowDecimal(sourceRow, new[] { "Quantity", "posBQuantity", "Quantities" }));

                DataRow target = transformed.NewRow();
                target["RowNo"] = row.ToString(CultureInfo.InvariantCulture);
                target["ItemName"] = ReportHelpers.GetRowText(sourceRow, new[] { "ItemName", "Translate", "ItemName_Ar" });
                target["Quantities"] = quantities;
                target["Rate"] = rate + suffix;
                target["TheTotal"] = total + suffix;
                transformed.Rows.Add(target);
                row++;
            }
            return transformed;
        }

        private static string FirstText(params string[] values)
        {
            // Returns the first value that is not null or whitespace, trimmed: (null, "  ", " X ")
            // gives "X". With no usable value or a null array the result is an empty string, never
            // null, so callers can test Length.
            if (values == null) return string.Empty;
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return string.Empty;
        }

        /// <summary>
        /// Creates the header, table-head, detail and report-footer bands plus the page footer,
        /// filling controls with model text but leaving positions to ApplyContent. Controls for
        /// absent data are not created, so optional fields such as _lblActivity stay null and the
        /// layout methods check for that.
        /// </summary>
        private void BuildLayout()
        {
            // A later BindData drops the controls built by the previous call, keeps the footer
            // band with any foreign controls, and builds its own controls again from the model.
            if (_headerBand != null)
            {
                Bands.Remove(_headerBand);
                Bands.Remove(_tableHeadBand);
                Bands.Remove(_detailBand);
                Bands.Remove(_footerBand);
                Bands.Remove(_pageFooterBand);
                // Only this class's own controls are removed from the kept footer band; the band
                // object itself is reused below.
                foreach (XRControl control in _ownFooterControls) _footerBand.Controls.Remove(control);
                _ownFooterControls.Clear();
                // Optional controls are reset to null so the layout methods don't position
                // controls from the previous call when the new data lacks them.
                _logoFrame = null; _logoBox = null; _lblActivity = null; _lblWords = null; _lblMeta = null; _noteFrame = null; _noteIcon = null; _lblNote = null;
                // Forces the waves image to be rendered again, with the new palette.
                _wavesWidth = -1f;
            }
            Color primary = _palette.Primary;

            // 400 is only a starting height; LayoutHeader sets the real one.
            _headerBand = new ReportHeaderBand { Name = "rhHeader", HeightF = 400f };
            if (_logoImage != null)
            {
                _logoFrame = CreateShape("shLogoFrame", _palette.Border, 1);
                _logoBox = new XRPictureBox
                {
                    Name = "picLogo",
                    Image = _logoImage,
                    Sizing = ImageSizeMode.ZoomImage,
                    ImageAlignment = ImageAlignment.MiddleCenter,
                    Borders = BorderSide.None
                };
                _headerBand.Controls.Add(_logoFrame);
                _headerBand.Controls.Add(_logoBox);
            }

            // The company label does not wrap; LayoutHeader shrinks its font until the name fits.
            _lblCompany = CreateLabel("lblCompany", _companyName, 20f, true, primary, TextAlignment.MiddleRight);
            _lblCompany.WordWrap = false;
            _headerBand.Controls.Add(_lblCompany);
            if (_activity.Length > 0)
            {
                _lblActivity = CreateLabel("lblActivity", _activity, 12f + 1, false, FatoraReportA4ModernTheme.TextMuted, TextAlignment.MiddleRight);
                _headerBand.Controls.Add(_lblActivity);
            }

            foreach (ContactLine line in _contactLines)
            {
                // Control names are built from the icon kind, and BuildCompanyModel adds each kind
                // at most once, so the names stay distinct.
                line.IconBox = CreateIcon("icon" + line.Icon, line.Icon, _palette.Accent);
                line.Label = CreateLabel("lbl" + line.Icon, line.Text, 12f, false, FatoraReportA4ModernTheme.TextMuted, TextAlignment.MiddleRight);
                line.Label.WordWrap = false;
                _headerBand.Controls.Add(line.IconBox);
                _headerBand.Controls.Add(line.Label);
            }

            _ruleLeft = CreateRule("ruleLeft", _palette.Rule);
            _ruleRight = CreateRule("ruleRight", _palette.Rule);
            _pillFrame = CreateShape("shPill", primary, 2);
            _pillText = CreateLabel("lblPill", _title, 12f + 0.5f, true, primary, TextAlignment.MiddleCenter);
            _pillText.WordWrap = false;
            _headerBand.Controls.Add(_ruleLeft);
            _headerBand.Controls.Add(_ruleRight);
            _headerBand.Controls.Add(_pillFrame);
            _headerBand.Controls.Add(_pillText);

            _infoFrame = CreateShape("shInfo", _palette.Border, 1);
            _infoSepA = CreateRule("sepA", _palette.Border);
            _infoSepB = CreateRule("sepB", _palette.Border);
            _headerBand.Controls.Add(_infoFrame);
            _headerBand.Controls.Add(_infoSepA);
            _headerBand.Controls.Add(_infoSepB);
            _partyIcon = CreateIcon("infoPartyIcon", IconKind.Building, primary);
            _numberIcon = CreateIcon("infoNumberIcon", IconKind.Document, primary);
            _dateIcon = CreateIcon("infoDateIcon", IconKind.Calendar, primary);
            _headerBand.Controls.Add(_partyIcon);
            _headerBand.Controls.Add(_numberIcon);
            _headerBand.Controls.Add(_dateIcon);
            // The info captions and values turn RightToLeft off and rely on right alignment with a
            // 4-unit right padding.
            _partyCaption = CreateLabel("lblPartyCaption", _partyLabel, 12f + 0.5f, true, primary, TextAlignment.MiddleRight);
            _partyCaption.RightToLeft = RightToLeft.No;
            _partyCaption.Padding = new PaddingInfo(0, 4, 0, 0, 100f);
            _partyText = CreateLabel("lblPartyText", _partyValue, 11f + 0.5f, false, FatoraReportA4ModernTheme.TextDark, TextAlignment.TopRight);
            _partyText.RightToLeft = RightToLeft.No;
            _partyText.Padding = new PaddingInfo(0, 4, 0, 0, 100f);
            _numberCaption = CreateLabel("lblNumberCaption", _numberLabel, 12f + 0.5f, true, primary, TextAlignment.MiddleRight);
            _numberCaption.RightToLeft = RightToLeft.No;
            _numberCaption.Padding = new PaddingInfo(0, 4, 0, 0, 100f);
            _numberText = CreateLabel("lblNumberText", _numberValue, 11f + 0.5f, false, FatoraReportA4ModernTheme.TextDark, TextAlignment.TopRight);
            _numberText.RightToLeft = RightToLeft.No;
            _numberText.Padding = new PaddingInfo(0, 4, 0, 0, 100f);
            _dateCaption = CreateLabel("lblDateCaption", "التاريخ", 12f + 0.5f, true, primary, TextAlignment.MiddleRight);
            _dateCaption.RightToLeft = RightToLeft.No;
            _dateCaption.Padding = new PaddingInfo(0, 4, 0, 0, 100f);
            _dateText = CreateLabel("lblDateText", _dateValue, 11f + 0.5f, false, FatoraReportA4ModernTheme.TextDark, TextAlignment.TopRight);
            _dateText.RightToLeft = RightToLeft.No;
            _dateText.Padding = new PaddingInfo(0, 4, 0, 0, 100f);
            foreach (XRLabel label in new[] { _partyCaption, _partyText, _numberCaption, _numberText, _dateCaption, _dateText }) _headerBand.Controls.Add(label);
            Bands.Add(_headerBand);

            // RepeatEveryPage prints the column head again at the top of each page the detail rows
            // continue onto.
            _tableHeadBand = new GroupHeaderBand { Name = "ghHead", HeightF = TableHeadHeight, RepeatEveryPage = true };
            _headTable = new XRTable { Name = "tblHead", Borders = BorderSide.None };
            XRTableRow headRow = new XRTableRow { Name = "trHead" };
            string[] headers = { "الإجمالي", "السعر", "الكمية", "المادة", "م" };
            float[] headWidths = { ColTotal, ColPrice, ColQty, ColItem, ColNo };
            // Cells are added in the same order and with the same weights as the data cells below,
            // so the columns line up.
            for (int index = 0; index < headers.Length; index++)
            {
                // The first cell has no border and each later cell draws a white left border,
                // giving thin white separators on the colored head.
                XRTableCell cell = new XRTableCell
                {
                    Name = "hdrCell" + index,
                    Text = headers[index],
                    Weight = headWidths[index],
                    Font = CreateFont(12f + 0.5f, true),
                    ForeColor = Color.White,
                    BackColor = primary,
                    TextAlignment = TextAlignment.MiddleCenter,
                    BorderColor = Color.White,
                    BorderWidth = 1f,
                    Borders = index == 0 ? BorderSide.None : BorderSide.Left,
                    Padding = new PaddingInfo(4, 4, 0, 0)
                };
                headRow.Cells.Add(cell);
            }
            _headTable.Rows.Add(headRow);
            _tableHeadBand.Controls.Add(_headTable);
            Bands.Add(_tableHeadBand);

            _detailBand = new DetailBand { Name = "dtlRows", HeightF = TableRowHeight };
            // The row table and its row may grow, so a long item name wraps and makes the band
            // taller than its 40-unit base height.
            _rowTable = new XRTable { Name = "tblRows", Borders = BorderSide.None, CanGrow = true };
            XRTableRow rowRow = new XRTableRow { Name = "trRow", CanGrow = true };
            rowRow.Cells.Add(CreateDataCell("celTotal", "[TheTotal]", ColTotal, TextAlignment.MiddleCenter, false));
            rowRow.Cells.Add(CreateDataCell("celRate", "[Rate]", ColPrice, TextAlignment.MiddleCenter, false));
            rowRow.Cells.Add(CreateDataCell("celQty", "[Quantities]", ColQty, TextAlignment.MiddleCenter, false));
            rowRow.Cells.Add(CreateDataCell("celName", "[ItemName]", ColItem, TextAlignment.MiddleRight, true));
            rowRow.Cells.Add(CreateDataCell("celRow", "[RowNo]", ColNo, TextAlignment.MiddleCenter, false));
            _rowTable.Rows.Add(rowRow);
            _detailBand.Controls.Add(_rowTable);
            Bands.Add(_detailBand);

            // The footer band is created once and kept across BindData calls, so controls added to
            // it from elsewhere stay in it.
            if (_footerBand == null) _footerBand = new ReportFooterBand { Name = "rfFooter", HeightF = TableRowHeight };
            for (int index = 0; index < _totalsLines.Count; index++)
            {
                TotalsLine line = _totalsLines[index];
                line.Table = CreateTotalsTable("tblTotals" + line.Field, line);
                AddFooterControl(line.Table);
            }
            // The amount-in-words label may grow, and LayoutFooter also sizes it from measured
            // text.
            if (_wordsText.Length > 0)
            {
                _lblWords = CreateLabel("lblWords", _wordsText, 11f, true, _palette.Deep, TextAlignment.TopRight);
                _lblWords.RightToLeft = RightToLeft.No;
                _lblWords.CanGrow = true;
                _lblWords.Padding = new PaddingInfo(6, 6, 2, 2);
                AddFooterControl(_lblWords);
            }
            if (_metaText.Length > 0)
            {
                _lblMeta = CreateLabel("lblMeta", _metaText, 11f, false, FatoraReportA4ModernTheme.TextMuted, TextAlignment.MiddleRight);
                AddFooterControl(_lblMeta);
            }
            if (_noteText.Length > 0)
            {
                // The note block is created only for a non-empty note, as a rounded frame with an
                // icon and a bold label.
                _noteFrame = CreateShape("shNote", _palette.Border, 1);
                _noteIcon = CreateIcon("iconNote", IconKind.ShieldCheck, _palette.Deep);
                _lblNote = CreateLabel("lblNote", _noteText, 12f + 1, true, _palette.Deep, TextAlignment.MiddleRight);
                AddFooterControl(_noteFrame);
                AddFooterControl(_noteIcon);
                AddFooterControl(_lblNote);
            }
            Bands.Add(_footerBand);

            _pageFooterBand = new PageFooterBand { Name = "rfPageFooter", HeightF = WavesHeight };
            _wavesBox = new XRPictureBox { Name = "picWaves", Sizing = ImageSizeMode.StretchImage, ImageAlignment = ImageAlignment.MiddleCenter, Borders = BorderSide.None };
            // The label shows "page {0} of {1}" in Arabic, using the current page and the total
            // page count.
            _pageInfo = new XRPageInfo { Name = "lblPageInfo", PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal, TextFormatString = "صفحة {0} من {1}", Font = CreateFont(8.5f, false), ForeColor = Color.FromArgb(110, 110, 110), TextAlignment = TextAlignment.MiddleCenter, RightToLeft = RightToLeft.Yes };
            // The page-number label hides itself on single-page output and shows only when the
            // document has more than one page.
            _pageInfo.PrintOnPage += delegate(object sender, PrintOnPageEventArgs e)
            {
                XRControl label = sender as XRControl;
                if (label != null) label.Visible = e.PageCount > 1;
            };
            _pageFooterBand.Controls.Add(_wavesBox);
            _pageFooterBand.Controls.Add(_pageInfo);
            Bands.Add(_pageFooterBand);
        }

        private void AddFooterControl(XRControl control)
        {
            // Every footer control built here goes through this method, so BuildLayout can remove
            // it and LayoutFooter skips it when moving other controls.
            _footerBand.Controls.Add(control);
            _ownFooterControls.Add(control);
        }

        private XRTable CreateTotalsTable(string name, TotalsLine entry)
        {
            // Builds a one-row table: the amount under the total column, an empty cell under the
            // price column and a caption spanning the remaining 608 weight. The final row uses
            // accent colors and a 17-point bold font, and its amount cell has no right border.
            Color rowColor = entry.IsFinal ? _palette.AccentSoft : Color.White;
            Color textColor = entry.IsFinal ? _palette.AccentInk : FatoraReportA4ModernTheme.TextDark;
            XRTable table = new XRTable { Name = name, Borders = BorderSide.None };
            XRTableRow row = new XRTableRow { Name = name + "Row" };
            XRTableCell value = new XRTableCell { Name = name + "Value", Text = entry.Amount, Weight = ColTotal, Font = CreateFont(entry.IsFinal ? 17f : 11f + 0.5f, entry.IsFinal), ForeColor = textColor, BackColor = rowColor, TextAlignment = TextAlignment.MiddleCenter, RightToLeft = RightToLeft.No, BorderColor = _palette.TableLine, BorderWidth = 1f, Borders = entry.IsFinal ? BorderSide.Left | BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom, Padding = new PaddingInfo(4, 4, 0, 0) };
            XRTableCell separator = new XRTableCell { Name = name + "Separator", Text = string.Empty, Weight = ColPrice, BackColor = rowColor, BorderColor = _palette.TableLine, BorderWidth = 1f, Borders = BorderSide.Bottom };
            XRTableCell caption = new XRTableCell { Name = name + "Caption", Text = entry.Caption, Weight = 608d, Font = CreateFont(entry.IsFinal ? 17f : 11f + 0.5f, true), ForeColor = entry.IsFinal ? _palette.AccentInk : _palette.Primary, BackColor = rowColor, TextAlignment = TextAlignment.MiddleCenter, BorderColor = _palette.TableLine, BorderWidth = 1f, Borders = BorderSide.Right | BorderSide.Bottom, Padding = new PaddingInfo(4, 4, 0, 0) };
            row.Cells.Add(value);
            row.Cells.Add(separator);
            row.Cells.Add(caption);
            table.Rows.Add(row);
            return table;
        }

        private XRTableCell CreateDataCell(string name, string field, float width, TextAlignment alignment, bool wrap)
        {
            // The wrap flag marks the item-name cell. It keeps right-to-left text with 6 left and
            // 12 right padding, while the other cells are left-to-right with 4 units all around.
            XRTableCell cell = new XRTableCell
            {
                Name = name,
                Weight = width,
                Font = CreateFont(11f + 0.5f, false),
                ForeColor = FatoraReportA4ModernTheme.TextDark,
                TextAlignment = alignment,
                BorderColor = _palette.TableLine,
                BorderWidth = 1f,
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                CanGrow = true,
                Multiline = true,
                WordWrap = true,
                Padding = wrap ? new PaddingInfo(6, 12, 4, 4) : new PaddingInfo(4, 4, 4, 4),
                RightToLeft = wrap ? RightToLeft.Yes : RightToLeft.No
            };
            // The text is taken from the transformed string columns before the cell prints, so
            // the row can grow to fit it.
            cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", field));
            return cell;
        }

        private static DXFont CreateFont(float size, bool bold)
        {
            return new DXFont(FontName, size, bold ? DXFontStyle.Bold : DXFontStyle.Regular);
        }

        private static XRLabel CreateLabel(string name, string text, float size, bool bold, Color color, TextAlignment alignment)
        {
            // Labels are fixed-size; callers that need growth set CanGrow afterwards, and the
            // layout methods measure text to size them. A null text becomes empty.
            return new XRLabel
            {
                Name = name,
                Text = text ?? string.Empty,
                Font = CreateFont(size, bold),
                ForeColor = color,
                TextAlignment = alignment,
                Borders = BorderSide.None,
                CanGrow = false,
                CanShrink = false,
                Multiline = true,
                WordWrap = true,
                Padding = new PaddingInfo(0, 0, 0, 0),
                RightToLeft = RightToLeft.No
            };
        }

        private static XRLabel CreateRule(string name, Color color)
        {
            // A rule is an empty label painted with a background color; its thickness comes from
            // the bounds set during layout.
            return new XRLabel { Name = name, Text = string.Empty, BackColor = color, Borders = BorderSide.None,
                CanGrow = false, CanShrink = false, Padding = new PaddingInfo(0, 0, 0, 0) };
        }

        private static XRShape CreateShape(string name, Color color, int width)
        {
            // The outline color is carried by ForeColor while the fill stays transparent.
            // SetShapeFillet replaces this fillet once the shape has its final size.
            return new XRShape
            {
                Name = name,
                Shape = new ShapeRectangle { Fillet = 10 },
                FillColor = Color.Transparent,
                BackColor = Color.Transparent,
                ForeColor = color,
                LineWidth = width,
                Stretch = true,
                Borders = BorderSide.None
            };
        }

        private XRPictureBox CreateIcon(string name, IconKind icon, Color color)
        {
            // Reads _palette, so it must run after BindData has resolved the palette. The image
            // comes from IconRenderer.GetCachedIcon with the icon kind and three colors.
            return new XRPictureBox
            {
                Name = name,
                Image = IconRenderer.GetCachedIcon(icon, color, _palette.Accent, _palette.Soft),
                Sizing = ImageSizeMode.ZoomImage,
                ImageAlignment = ImageAlignment.MiddleCenter,
                Borders = BorderSide.None
            };
        }

        private void ApplyContent()
        {
            // Returns early until BuildLayout has created the controls.
            if (_headerBand == null) return;
            // The body width is the page width minus both side margins: for A4, 827 - 35 - 35 =
            // 757. The 320 floor keeps widths positive on a very narrow setup.
            float bodyWidth = PageWidth - Margins.Left - Margins.Right;
            if (bodyWidth < 320f) bodyWidth = 320f;
            LayoutHeader(bodyWidth);
            LayoutItemsTable(bodyWidth);
            LayoutFooter(bodyWidth);
            LayoutPageFooter(bodyWidth);
        }

        private void LayoutHeader(float body)
        {
            // With a logo, the text block starts 204 units (176 + 28) from the left edge, leaving
            // room for the logo square at x = 0.
            bool showLogo = _logoBox != null && _logoBox.Visible;
            float gap = showLogo ? LogoSize + 28f : 0f;
            float textWidth = body - gap;
            float textTop = 26f;
            float contentBottom = CompanyLineHeight;
            float titleTop = 0f;
            // With an activity line, the title row sits at 26 + 34 + 8 = 68 and the contacts start
            // from there. contentBottom tracks the lowest text center plus half its height.
            if (_lblActivity != null)
            {
                titleTop = textTop + ActivityHeight + 8f;
                textTop = titleTop;
                contentBottom = Math.Max(contentBottom, titleTop + ActivityHeight / 2f);
            }
            List<float> contactTops = new List<float>();
            for (int index = 0; index < _contactLines.Count; index++)
            {
                // The first contact is 43 below the activity row, or 46 below the start when there
                // is none, and each following one is 40 lower. With an activity and three contacts
                // the centers are 111, 151 and 191, so contentBottom becomes 191 + 15.5 = 206.5.
                textTop += index == 0 ? (_lblActivity != null ? 31f + 12f : TableHeadHeight) : TableRowHeight;
                contactTops.Add(textTop);
                contentBottom = Math.Max(contentBottom, textTop + ContactHeight / 2f);
            }
            float content = contentBottom;
            // logoTop is the height of the header block: the taller of the text block and the
            // logo. textY centers the text when the logo is taller, so a 52-high text block beside
            // the 176 logo gives textY = 62.
            float logoTop = showLogo ? Math.Max(content, LogoSize) : content;
            float textY = (logoTop - content) / 2f;

            if (showLogo)
            {
                // The logo is centered vertically the same way, and the picture sits 14 units
                // inside its frame on each side.
                float logoY = (logoTop - LogoSize) / 2f;
                _logoFrame.BoundsF = new RectangleF(0, logoY, LogoSize, LogoSize);
                // The fillet is set after BoundsF because SetShapeFillet converts the radius using
                // the shape's current size.
                SetShapeFillet(_logoFrame, 20f);
                _logoBox.BoundsF = new RectangleF(0 + 14f, logoY + 14f, LogoSize - 28f, LogoSize - 28f);
            }

            float companySize = 20f;
            while (companySize > 13f && MeasureTextWidth(_companyName, companySize, true) > textWidth - 4f) companySize -= 1f;
            _lblCompany.Font = CreateFont(companySize, true);
            _lblCompany.BoundsF = new RectangleF(gap, textY, textWidth, CompanyLineHeight);
            if (_lblActivity != null)
                _lblActivity.BoundsF = new RectangleF(gap, textY + titleTop - 17f, textWidth, ActivityHeight);

            for (int index = 0; index < _contactLines.Count; index++)
            {
                float y = textY + contactTops[index];
                ContactLine line = _contactLines[index];
                // Icons are right-aligned at the body edge while labels start at the text block. y
                // is the row's center, so -11 and -15.5 center the 22-unit icon and the 31-unit
                // label on it.
                line.IconBox.BoundsF = new RectangleF(body - ContactIcon, y - 11f, ContactIcon, ContactIcon);
                line.Label.BoundsF = new RectangleF(gap, y - 15.5f, Math.Max(TableRowHeight, textWidth - ContactIcon - 16f), ContactHeight);
            }

            // The title rule sits 30 below the header block. The pill is the title width plus 48,
            // at least 150 and at most 60% of the body, and is centered horizontally.
            float ruleY = logoTop + 30f;
            float pillWidth = Math.Min(body * 0.6f, Math.Max(150f, MeasureTextWidth(_title, 12f + 0.5f, true) + 48f));
            float pillX = (body - pillWidth) / 2f;
            // 1.75 is half the rule thickness, so the 34-high pill is centered on the rule line.
            // The two rules fill the space on each side with a 12-unit gap and are at least 1 unit
            // wide.
            float pillY = ruleY + 1.75f - ActivityHeight / 2f;
            _ruleLeft.BoundsF = new RectangleF(0, ruleY, Math.Max(1f, pillX - 12f), RuleThickness);
            float rightX = pillX + pillWidth + 12f;
            _ruleRight.BoundsF = new RectangleF(rightX, ruleY, Math.Max(1f, body - rightX), RuleThickness);
            _pillFrame.BoundsF = new RectangleF(pillX, pillY, pillWidth, ActivityHeight);
            // A radius of half the height, 17, becomes 100% in SetShapeFillet, giving fully
            // rounded ends.
            SetShapeFillet(_pillFrame, ActivityHeight / 2f);
            _pillText.BoundsF = new RectangleF(pillX + 8f, pillY, pillWidth - 16f, ActivityHeight);

            // The info box starts 30 below the rule and is split into three columns at the date
            // and number shares; the party column on the right takes the rest.
            float infoTop = ruleY + RuleThickness + 30f;
            float dateColumn = body * InfoDateShare;
            float numberColumn = body * (InfoDateShare + InfoNumberShare);
            float partyIconX = body - ContactIcon - 34f;
            float partyTextX = numberColumn + 14f;
            float partyTextWidth = Math.Max(TableRowHeight, partyIconX - 18f - partyTextX);
            // The party value may wrap. Its height, measured at the same 11.5-point font, is kept
            // between 31 and 92, and the box grows to fit it: a measured 50 gives 55 + 50 + 10 =
            // 115, above the 107 minimum.
            float partyTextHeight = Math.Max(ContactHeight, Math.Min(92f, MeasureTextHeight(_partyValue, 12f - 0.5f, false, partyTextWidth)));
            float infoHeight = Math.Max(InfoBoxMinHeight, 55f + partyTextHeight + 10f);
            // The icons and the 58-unit separators are centered on the box's vertical middle; 17
            // and 29 are half their heights.
            float iconY = infoTop + infoHeight / 2f - 17f;

            _infoFrame.BoundsF = new RectangleF(0, infoTop, body, infoHeight);
            SetShapeFillet(_infoFrame, 7f);
            _infoSepA.BoundsF = new RectangleF(dateColumn - 0.5f, infoTop + infoHeight / 2f - 29f, 1, 58f);
            _infoSepB.BoundsF = new RectangleF(numberColumn - 0.5f, infoTop + infoHeight / 2f - 29f, 1, 58f);
            _partyIcon.BoundsF = new RectangleF(partyIconX, iconY, 34f, 34f);
            _partyCaption.BoundsF = new RectangleF(partyTextX, infoTop + 16f, partyTextWidth, 33f);
            _partyText.BoundsF = new RectangleF(partyTextX, infoTop + 55f, partyTextWidth, partyTextHeight);

            // The number column runs from just right of the date separator to its icon, which sits
            // 56 units left of the number separator.
            float numberIconX = numberColumn - ContactIcon - 34f;
            float numberTextX = dateColumn + 10f;
            float numberTextWidth2 = Math.Max(TableRowHeight, numberIconX - 10f - numberTextX);
            _numberIcon.BoundsF = new RectangleF(numberIconX, iconY, 34f, 34f);
            _numberCaption.BoundsF = new RectangleF(numberTextX, infoTop + 16f, numberTextWidth2, 33f);
            _numberText.BoundsF = new RectangleF(numberTextX, infoTop + 55f, numberTextWidth2, ContactHeight);

            // The date column starts 10 from the left edge and ends 10 before its icon, which sits
            // 60 units left of the date separator.
            float dateIconX = dateColumn - 26f - 34f;
            float dateTextX = 10f;
            float dateTextWidth2 = Math.Max(TableRowHeight, dateIconX - 10f - dateTextX);
            _dateIcon.BoundsF = new RectangleF(dateIconX, iconY, 34f, 34f);
            _dateCaption.BoundsF = new RectangleF(dateTextX, infoTop + 16f, dateTextWidth2, 33f);
            _dateText.BoundsF = new RectangleF(dateTextX, infoTop + 55f, dateTextWidth2, ContactHeight);
            // The header band ends 30 below the info box.
            _headerBand.HeightF = infoTop + infoHeight + 30f;
        }

        private void LayoutItemsTable(float body)
        {
            // Both tables span the body width. Row growth comes from CanGrow, so the detail band
            // keeps its base height here.
            _headTable.BoundsF = new RectangleF(0, 0, body, TableHeadHeight);
            _tableHeadBand.HeightF = TableHeadHeight;
            _rowTable.BoundsF = new RectangleF(0, 0, body, TableRowHeight);
            _detailBand.HeightF = TableRowHeight;
        }

        private void LayoutFooter(float body)
        {
            // Stacks the footer's own controls from the top: totals rows (54 for the final one, 36
            // for the others), then a 14-unit gap, the amount in words, the meta line and the note
            // box.
            float y = 0f;
            foreach (TotalsLine line in _totalsLines)
            {
                float height = line.IsFinal ? FinalRowHeight : TotalsRowHeight;
                line.Table.BoundsF = new RectangleF(0, y, body, height);
                y += height;
            }
            if (_totalsLines.Count > 0) y += 9f + 5f;
            if (_lblWords != null)
            {
                // The words label is at least 30 high, or its measured height plus 8 with 12 units
                // of width left for padding.
                float height = Math.Max(30f, MeasureTextHeight(_wordsText, 11f, true, body - 12f) + 8f);
                _lblWords.BoundsF = new RectangleF(0, y, body, height);
                y += height + 2f;
            }
            if (_lblMeta != null)
            {
                _lblMeta.BoundsF = new RectangleF(0, y, body, 30f);
                y += 25f + 5f;
            }
            if (_lblNote != null)
            {
                // The note text width leaves 138 + 24 units for the icon side and the left inset.
                // The box is at least 104 high and 40 taller than the text, with text and icon
                // centered vertically.
                y += 17f + 7f;
                float noteWidth = Math.Max(60f, body - 138f - 24f);
                float textHeight = Math.Max(TotalsRowHeight, MeasureTextHeight(_noteText, 12f + 1, true, noteWidth));
                float boxHeight = Math.Max(NoteMinHeight, textHeight + TableRowHeight);
                _noteFrame.BoundsF = new RectangleF(0, y, body, boxHeight);
                SetShapeFillet(_noteFrame, 7f);
                _noteIcon.BoundsF = new RectangleF(body - 32f - NoteIcon, y + boxHeight / 2f - 35f, NoteIcon, NoteIcon);
                _lblNote.BoundsF = new RectangleF(24f, y + (boxHeight - textHeight) / 2f, noteWidth, textHeight);
                y += boxHeight;
            }
            // The own content ends 8 below the last block.
            float reportFooterHeight = y + 8f;
            float beforeMinBound = -1f;
            // ownShift is how far the own content grew or shrank since the last layout, and the
            // band's other controls move by that amount to keep their distance below it. If the
            // own bottom was 200 last time and is 230 now, they move down 30.
            float ownShift = _footerOwnBottom < 0f ? 0f : (reportFooterHeight - _footerOwnBottom);
            float userBottom = -1f;
            // For each control not built here: record its bottom before moving, shift it, pull its
            // width in so it ends at the body edge, and record its new bottom.
            foreach (XRControl control in _footerBand.Controls)
            {
                if (control == null || _ownFooterControls.Contains(control)) continue;
                userBottom = Math.Max(userBottom, control.BoundsF.Bottom);
                if (Math.Abs(ownShift) > 0.01f)
                    control.LocationF = new DevExpress.Utils.PointFloat(control.LocationF.X, control.LocationF.Y + ownShift);
                if ((control.BoundsF.Right) > body + 0.5f)
                    control.WidthF = Math.Max(1f, body - control.LocationF.X);
                beforeMinBound = Math.Max(beforeMinBound, control.BoundsF.Bottom);
            }
            float finalHeight = reportFooterHeight;
            // With other controls present, the band keeps the same free space under them as
            // before. reserve is the old band height minus their old lowest bottom, added to their
            // new lowest bottom, and the band is never shorter than the own content.
            if (beforeMinBound >= 0f)
            {
                float reserve = Math.Max(0f, _footerBand.HeightF - userBottom);
                finalHeight = Math.Max(reportFooterHeight, beforeMinBound + reserve);
            }
            _footerBand.HeightF = finalHeight;
            // Remembered so the next run can compute ownShift.
            _footerOwnBottom = reportFooterHeight;
        }

        private void LayoutPageFooter(float body)
        {
            // The waves image is rendered for the exact body width and reused until the width
            // changes by more than one unit, so repeated BeforePrint runs don't create a new image
            // each time.
            if (_wavesWidth < 0f || Math.Abs(_wavesWidth - body) > 1f)
            {
                _wavesBox.Image = IconRenderer.CreateDualWaveImage(body, WavesHeight, _palette.Primary, _palette.Accent);
                _wavesWidth = body;
            }
            _wavesBox.BoundsF = new RectangleF(0, 0, body, WavesHeight);
            // The page number sits in a box from 36% to 62% of the body width, 6 units below the
            // top of the waves.
            _pageInfo.BoundsF = new RectangleF(body * 0.36f, 6f, body * 0.26f, 24f);
            _pageFooterBand.HeightF = WavesHeight;
        }

        private static void SetShapeFillet(XRShape shape, float radius)
        {
            // Fillet is a percentage of half the shorter side, so the radius is converted: the
            // 176-unit logo frame with radius 20 gives 20 / 88 * 100 ≈ 22.7, rounded to 23. The
            // result is clamped to 0..100 and a zero-sized shape gets 0; null and non-rectangle
            // shapes are left unchanged.
            ShapeRectangle rectangle = shape == null ? null : shape.Shape as ShapeRectangle;
            if (rectangle == null) return;
            float diameter = Math.Min(shape.WidthF, shape.HeightF) / 2f;
            int value = diameter <= 0f ? 0 : (int)Math.Round(radius / diameter * 100f);
            rectangle.Fillet = Math.Max(0, Math.Min(100, value));
        }

        private static float MeasureTextWidth(string text, float size, bool bold)
        {
            // With no width limit the text is measured on one line, which is what the company-name
            // and pill sizing need.
            return MeasureText(text, size, bold, 0f).Width;
        }

        private static float MeasureTextHeight(string text, float size, bool bold, float maxWidth)
        {
            // Adds 8% and 4 units of slack to the measured height. Empty text measures as 0.
            SizeF measured = MeasureText(text, size, bold, maxWidth);
            return measured.Height <= 0f ? 0f : measured.Height * 1.08f + 4f;
        }

        private static SizeF MeasureText(string text, float size, bool bold, float maxWidth)
        {
            // Measures with GDI+ on a small 100-dpi bitmap in pixel units, so one pixel equals one
            // hundredth of an inch, the report unit, while the font size stays in points. A width
            // of 0 means unlimited (100000); otherwise the text wraps at that width and the height
            // covers the wrapped lines.
            if (string.IsNullOrEmpty(text)) return SizeF.Empty;
            using (Bitmap bitmap = new Bitmap(4, 4))
            {
                bitmap.SetResolution(100, 100);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontName, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
                using (StringFormat format = new StringFormat(StringFormatFlags.DirectionRightToLeft))
                {
                    graphics.PageUnit = GraphicsUnit.Pixel;
                    int width = maxWidth > 0f ? Math.Max(1, (int)Math.Floor(maxWidth)) : 100000;
                    return graphics.MeasureString(text, font, width, format);
                }
            }
        }

        private void OnBeforePrint(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Repeats positioning at print time, so changes to paper size or margins made after
            // BindData are taken into account. Before BindData this does nothing, because
            // ApplyContent returns early.
            ApplyContent();
        }

        /// <summary>
        /// Pairs a contact's model text with the icon and label that BuildLayout creates for it and
        /// LayoutHeader positions.
        /// </summary>
        private sealed class ContactLine
        {
            public IconKind Icon;
            public string Text;
            public XRPictureBox IconBox;
            public XRLabel Label;
        }

        /// <summary>
        /// Holds a formatted totals row and, after BuildLayout, the table that prints it. IsFinal
        /// selects the larger accented style and the taller row.
        /// </summary>
        private sealed class TotalsLine
        {
            public ModernTotalsField Field;
            public string Caption;
            public string Amount;
            public bool IsFinal;
            public XRTable Table;
        }
    }
}
