/*
 * Fills an 80 mm roll-paper invoice layout. The constructor stamps company and user details from
 * application settings. LoadInvoiceData then writes header and footer values into controls found
 * by name and makes the item table the data source. It then rebinds the detail cells and builds
 * the document. Controls are found by the same UiStrings names that InitializeComponent assigns,
 * so a name changed on one side and not the other is skipped without error.
 */
using System;
using System.Data;
using App;
using DevExpress.XtraReports.UI;
using Localization2;

namespace RalveDor.AppReborts.Foater
{
    public partial class FatoraReport80mmBar : XtraReport
    {
        /// <summary>
        /// Source of the logo image placed into PicLogo when the report is constructed.
        /// </summary>
        private readonly CompanyInfo xInFo = new CompanyInfo();

        public FatoraReport80mmBar()
        {
            // Must run first: every control field below is null until the layout is built.
            InitializeComponent();
            LblComName.Text = AppSettings2.Default.ComName;
            LblAddress.Text = AppSettings2.Default.ComAddress;
            TxtUser.Text = AppSettings2.Default.CurrUserFullName;
            // A blank or whitespace-only phone setting prints as an empty label rather than as
            // spaces.
            LblPhone.Text = string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone) ? string.Empty : AppSettings2.Default.ComPhone;
            PicLogo.Image = xInFo.GetCompanyLogo();
            if (xrLabel14 != null)
            {
                xrLabel14.Text = UiStrings.ace();
            }
        }
        /// <summary>
        /// Replaces the four detail-row cell bindings; LoadInvoiceData calls it after DataSource is
        /// set.
        /// </summary>
        public void DataBainding()
        {
            // Only the No cell is passed true, so it alone gets a report-wide running summary.
            SetupSummaryControl(No, UiStrings.Wf(), true);
            SetupSummaryControl(FbItem, UiStrings.Xl());
            SetupSummaryControl(FbQty, UiStrings.acF());
            SetupSummaryControl(FbTotal, UiStrings.acf());
        }
        /// <summary>
        /// Null controls are ignored, so a cell removed from the layout does not throw here.
        /// </summary>
        private static void SetupSummaryControl(XRControl control, string style, bool isRunningCount = false)
        {
            if (control == null) return;
            // Clearing first keeps repeated calls from stacking duplicate bindings on the same
            // control.
            control.ExpressionBindings.Clear();
            control.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), style));
            if (isRunningCount)
            {
                // XRTableCell derives from XRLabel, so the table cell passed from DataBainding
                // takes this branch.
                if (control is XRLabel lbl)
                {
                    lbl.Summary = new XRSummary { Running = SummaryRunning.Report };
                    lbl.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                    lbl.CanGrow = false;
                }
            }
        }
        public void LoadInvoiceData(DataTable invoiceItems, DateTime invoiceDate, string invoiceNumber, string customerName, string customerPhone, string note, string payType, string invoiceType,  string DefultMsgTarheeb="", string CurrSmbl = "", decimal totalAmount = 0m, decimal paidAmount = 0m, decimal netAmount = 0m, decimal discount = 0m, decimal additionalAmount = 0m, decimal taxAmount = 0m, decimal quantityCount = 0m, long reference = 0L, string numberWord = "", string baseCurrencyName = null, decimal? exchangeRate = null, decimal? netAmountBase = null, decimal? remainingAmountBase = null)
        {
            string displayCurr = ReportHelpers.ChooseCurrencyName(CurrSmbl, baseCurrencyName, exchangeRate);
            string baseCurr = ReportHelpers.TrimOrFallback(baseCurrencyName);
            // Clamped at zero, so overpayment never shows a negative balance: net 100, paid 30
            // gives 70; net 100, paid 120 gives 0.
            decimal remainingAmount = Math.Max(0m, netAmount - paidAmount);
            string displayCustomerName = ReportHelpers.TrimOrDefault(customerName, UiStrings.EmptyValueText());
            string displayCustomerPhone = ReportHelpers.JoinLabeledParts(displayCustomerName, customerPhone, null);

            SetControlText(UiStrings.zQ(), invoiceDate.ToString(UiStrings.acG()));
            SetControlText(UiStrings.mJ(), invoiceNumber ?? string.Empty);
            // Falls back to the bare name when joining name and phone yields only whitespace.
            SetControlText(UiStrings.mj(), string.IsNullOrWhiteSpace(displayCustomerPhone) ? displayCustomerName : displayCustomerPhone);
            SetControlText(UiStrings.zB(), displayCustomerName);
            SetControlText(UiStrings.mk(), customerPhone ?? string.Empty);
            SetControlText(UiStrings.za(), note ?? string.Empty);
            SetControlText(UiStrings.ms(), payType ?? string.Empty);
            SetControlText(UiStrings.mS(), invoiceType ?? string.Empty);
            SetControlText(UiStrings.mH(), reference <= 0L ? string.Empty : reference.ToString());
            SetControlText(UiStrings.ZY(), ReportHelpers.FormatAmountInvariant(quantityCount));
            SetControlText(UiStrings.acg(), DefultMsgTarheeb??string.Empty);

            SetControlText(UiStrings.acH(), numberWord ?? string.Empty);
            SetControlText(UiStrings.Zy(), numberWord ?? string.Empty);

            SetControlText(UiStrings.mv(), ReportHelpers.FormatAmountWithNote(totalAmount, displayCurr));
            SetControlText(UiStrings.ZV(), ReportHelpers.FormatAmountWithNote(paidAmount, displayCurr));
            SetControlText(UiStrings.aAc(), ReportHelpers.FormatAmountWithNote(remainingAmount, displayCurr));
            SetControlText(UiStrings.ZU(), ReportHelpers.FormatAmountWithNote(netAmount, displayCurr));
            SetControlText(UiStrings.zV(), ReportHelpers.FormatAmountWithNote(discount, displayCurr));
            SetControlText(UiStrings.Zu(), ReportHelpers.FormatAmountWithNote(additionalAmount, displayCurr));
            SetControlText(UiStrings.mY(), ReportHelpers.FormatAmountWithNote(taxAmount, displayCurr));
            SetControlText(UiStrings.ZW(), UiStrings.Lp());
            SetControlText(UiStrings.mQ(),(UiStrings.ZT() + invoiceType + UiStrings.PayTypeSeparator() + payType).Trim());

            // The base-currency lines print only when both base amounts are supplied and the
            // display currency differs from the base, compared case-insensitively. Otherwise all
            // three controls are blanked.
            bool hasBaseLine = netAmountBase.HasValue && remainingAmountBase.HasValue && !string.Equals(displayCurr, baseCurr, StringComparison.OrdinalIgnoreCase);
            SetControlText(UiStrings.zc(), hasBaseLine ? ReportHelpers.FormatAmountWithNote(netAmountBase.Value, baseCurr) : string.Empty);
            SetControlText(UiStrings.zD(), hasBaseLine ? ReportHelpers.FormatAmountWithNote(remainingAmountBase.Value, baseCurr) : string.Empty);
            SetControlText(UiStrings.zC(), hasBaseLine && exchangeRate.HasValue ? ReportHelpers.FormatAmountNumeric(exchangeRate.Value) : string.Empty);

            // Order matters: the data source is set before the bindings are rebuilt, and
            // CreateDocument runs last so the rendered pages include every value set above.
            DataSource = invoiceItems;
            DataBainding();
            ReportHelpers.SetBarcodeTexts(this, reference <= 0L ? string.Empty : reference.ToString());
            CreateDocument();
        }

        /// <summary>
        /// Searches nested controls too; an unknown name is a silent no-op, and null text becomes
        /// empty.
        /// </summary>
        public void SetControlText(string controlName, string text)
        {
            var control = FindControl(controlName, true);
            if (control != null)
            {
                control.Text = text ?? string.Empty;
            }
        }
    }
}
