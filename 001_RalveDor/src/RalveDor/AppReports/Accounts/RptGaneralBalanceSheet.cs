/*
 * Prints a grid or other printable component inside a container below a right-to-left company
 * header. The constructor builds the layout and fills the header from application settings. A
 * caller then runs either Configure or ConfigureForGridSimple to set the title and hand over the
 * content. Both end with FitContainerToPageWidth, so the container is stretched to the page's
 * printable width before the document is generated.
 */
using RalveDor.Classes;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraReports.UI;
using System;
using System.Drawing.Drawing2D;
using System.Linq;


namespace RalveDor.AppReports.Accounts
{
    public partial class RptGaneralBalanceSheet : XtraReport
    {
        readonly CompanyInfo _companyInfo = new CompanyInfo();
        public RptGaneralBalanceSheet()
        {
            // Must run first: it creates the bands and labels that every later line reads or
            // writes, and they are null before it.
            InitializeComponent();

            // The designer sets right-to-left on the report but not on the container, so the
            // hosted content is switched here to match.
            printableComponentContainer1.RightToLeft = RightToLeft.Yes;

            // تعبئة ترويسة الشركة والمستخدم
            InitializeData();
        }
        private void InitializeData()
        {
            // الشركة والمستخدم والشعار...
            LblCompany.Text = global::App.AppSettings2.Default.ComName;
            LblAddress.Text = global::App.AppSettings2.Default.ComAddress;
            // A null, empty or whitespace phone falls back to the localized empty-value text; the
            // other settings are copied as they are, even when empty.
            LblPhone.Text = string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.ComPhone)
                ? Localization2.UiStrings.EmptyValueText() : global::App.AppSettings2.Default.ComPhone;
            LblActivity.Text = global::App.AppSettings2.Default.ComActivity;
            LblUser.Text = global::App.AppSettings2.Default.CurrUserFullName;
            // The logo is set once at construction, and neither configure method replaces it.
            PicLogo.Image = MelroliaCompanyIdentity.Logo();
        }

        /// <summary>
        ///  تهيئة المحتوى والخصائص (النوع، الحسابات، التواريخ، المصدر)
        /// </summary>
        /// <param name="reportType"></param>
        /// <param name="accountName"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="printable"></param>
        public void Configure(string reportType, string accountName, DateTime from, DateTime to, DevExpress.XtraPrinting.IPrintable printable)
        {
            // The title is reportType, the localized separator, then accountName in that order.
            LblNameAndType.Text = reportType + Localization2.UiStrings.PayTypeSeparator() + accountName;
            // دالة وضع عنصر العرض التي يمكن طباعته ضمن العنصر الحاوي 
            printableComponentContainer1.PrintableComponent = printable;
            // Resizing comes after the content is assigned, so the new printable is laid out at
            // the full width.
            FitContainerToPageWidth();
        }
        public void ConfigureForGridSimple(GridControl grid, string reportTitle, DateTime from, DateTime to ,string Note)
        {
            // With a null grid, nothing after this is set, and the report keeps its designer title
            // text and an empty container.
            if (grid == null) return;
     


            // العنوان
            LblNameAndType.Text = reportTitle;
            // Replaces the designer's 12pt Arial with the localized font family at 14pt bold,
            // centred.
            LblNameAndType.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 14F, System.Drawing.FontStyle.Bold);
            LblNameAndType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            noteLabel.Text = Note;
            // بيانات الشركة
            LblCompany.Text = global::App.AppSettings2.Default.ComName;
            // Reassigns name and address from the same settings InitializeData reads; phone,
            // activity, user and logo keep their constructor values.
            LblAddress.Text = global::App.AppSettings2.Default.ComAddress;

            // تهيئة الجدول نفسه
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = RightToLeftLayout.Yes;
            printableComponentContainer1.RightToLeft = RightToLeft.Yes;
            // The cast yields null when the main view is not a GridView; the print settings are
            // then skipped, but the grid is still printed.
            DevExpress.XtraGrid.Views.Grid.GridView view = grid.MainView as DevExpress.XtraGrid.Views.Grid.GridView;

            // These settings change the caller's grid and view objects, so they stay in effect
            // after the report is built.
            grid.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            if (view != null)
            {
                // استخدام طباعة GridView الافتراضية
                view.OptionsPrint.PrintHeader = true;
                view.OptionsPrint.PrintFooter = true;
                view.OptionsPrint.AllowMultilineHeaders = true;
                view.AppearancePrint.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                view.OptionsPrint.PrintDetails = true;
                view.OptionsPrint.ExpandAllDetails = false;
                view.OptionsPrint.UsePrintStyles = true;
                //main view
                view.AppearancePrint.HeaderPanel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
                view.AppearancePrint.HeaderPanel.BackColor = System.Drawing.Color.LightGray;
                view.AppearancePrint.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                view.AppearancePrint.HeaderPanel.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                view.PaintAppearance.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                view.OptionsPrint.PrintFooter = true;
                view.AppearancePrint.FooterPanel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
                view.AppearancePrint.FooterPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                view.AppearancePrint.FooterPanel.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                view.AppearancePrint.FooterPanel.BackColor = System.Drawing.Color.LightGray;
                view.AppearancePrint.Row.Font = new System.Drawing.Font("Arial", 11F);
                view.AppearancePrint.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                view.AppearancePrint.Row.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                //end main view

                foreach (GridColumn col in view.Columns)
                {
                    // Cell alignment is set per column, so it applies to both the on-screen grid
                    // and its printout.
                    col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                    col.AppearanceCell.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                }
            }
            // The grid is attached only after its print options are set, so the printout uses
            // them.
            printableComponentContainer1.PrintableComponent = grid;

            FitContainerToPageWidth();
        }


        private void CenterHeadersAndAutoRowHeight(DevExpress.XtraGrid.Views.Grid.GridView view, int percentag)
            {
                // Vertically centres every column header, then lets rows grow to fit wrapped text.
                foreach (GridColumn col1 in view.Columns)
                {
                    col1.AppearanceHeader.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                }

                view.OptionsView.RowAutoHeight = true;
        }
        private void FitContainerToPageWidth()
        {
            // With the designer margins of 38 and 24 and a page width of 850, usedWidth is 850 −
            // 38 − 24 = 788.
            float usedWidth = base.PageWidth - base.Margins.Left - base.Margins.Right;

            // X is reset to 0 while Y is kept; at the designer's X of 10, a width of 788 would
            // overrun the printable area by 10.
            printableComponentContainer1.LocationF = new DevExpress.Utils.PointFloat(0, printableComponentContainer1.LocationF.Y);
            printableComponentContainer1.WidthF = usedWidth;
       
        }
    }
}
