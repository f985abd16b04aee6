using System;
using System.Data;
using System.Globalization;
using System.Text;
using AiTopicModels;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// English reconciliation receipt for an 80 mm thermal printer.
    /// </summary>
    public class RptPosShiftReconciliation80mmEn : DevExpress.XtraReports.UI.XtraReport
    {
        private System.ComponentModel.IContainer components;

        private DevExpress.XtraReports.UI.DetailBand Detail;
        private XRLabel lblCompanyName;
        private XRLabel lblTitle;
        private XRLabel lblShift;
        private XRLabel lblPeriod;
        private XRLabel lblCashBox;
        private XRLabel lblPaymentsTitle;
        private XRLabel lblPayments;
        private XRLabel lblDiffTitle;
        private XRLabel lblDiff;
        private XRLabel lblLedgerTitle;
        private XRLabel lblLedger;
        private XRLabel lblDiagnosticsTitle;
        private XRLabel lblDiagnostics;
        private XRLabel lblFooter;

        private DevExpress.XtraReports.UI.TopMarginBand topMarginBand1;
        private DevExpress.XtraReports.UI.BottomMarginBand bottomMarginBand1;

        public RptPosShiftReconciliation80mmEn()
        {
            InitializeComponent();
            ConfigureReport();
        }

        private void ConfigureReport()
        {
            ReportUnit = ReportUnit.TenthsOfAMillimeter;
            Margins = new DXMargins(20f, 20f, 10f, 10f);
            PageWidth = 800;   // 80 mm
            PageHeight = 3000; // 300 mm logical height; DevExpress trims rolled paper.
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            RollPaper = true;
            ShowPrintMarginsWarning = false;
            RightToLeft = RightToLeft.No;
            RightToLeftLayout = RightToLeftLayout.No;
            ReportLayoutFitter.AdjustBandControls(this, 8f);
        }

        public void BindData(
            PosShiftReconciliationResult result,
            string companyName,
            string currencyCaption)
        {
            result = result ?? new PosShiftReconciliationResult();
            DataRow header = result.Header != null && result.Header.Rows.Count > 0
                ? result.Header.Rows[0]
                : null;

            lblCompanyName.Text = string.IsNullOrWhiteSpace(companyName)
                ? UiStrings.EAr()
                : companyName;
            lblTitle.Text = UiStrings.EAS();
            lblShift.Text =
                UiStrings.EAs() + RowText(header, UiStrings.cFB()) + UiStrings.dzM() +
                RowText(header, UiStrings.dwm()) + UiStrings.EAT() + RowText(header, UiStrings.tr());

            if (AdminCheck.IsCurrentUserAdmin())
            {
                lblPeriod.Text =
                    UiStrings.EAt() + RowDate(header, UiStrings.dkb()) + UiStrings.EAU() +
                    RowDate(header, UiStrings.dkC()) + UiStrings.EAu() + RowText(header, UiStrings.dwS()) +
                    UiStrings.EAV() + RowText(header, UiStrings.dws());
                lblCashBox.Text =
                    UiStrings.EAv() + RowText(header, UiStrings.dwk()) + UiStrings.EAW() +
                    Money(RowDecimal(header, UiStrings.dwL()), currencyCaption) + UiStrings.EAw() +
                    Money(RowDecimal(header, UiStrings.dwO()), currencyCaption) + UiStrings.EAX() +
                    Money(RowDecimal(header, UiStrings.dwo()), currencyCaption);
                lblPayments.Text = BuildPaymentsText(result.PaymentSummary, currencyCaption);
                lblDiff.Text = BuildDifferenceSummaryText(result.DifferenceSummary, currencyCaption);
                lblLedgerTitle.Visible = true;
                lblLedgerTitle.Text = UiStrings.EAx();
                lblLedger.Visible = true;
                lblLedger.Text = BuildLedgerText(result.LedgerSummary, currencyCaption);
                lblDiagnosticsTitle.Visible = true;
                lblDiagnosticsTitle.Text = UiStrings.EAY();
                lblDiagnostics.Visible = true;
                lblDiagnostics.Text = BuildDiagnosticsText(result.Diagnostics);
                lblFooter.Text =
                    UiStrings.EAy() + RowText(header, UiStrings.dwp()) + UiStrings.EAZ() +
                    RowText(header, UiStrings.dwQ()) + UiStrings.EAz() + RowText(header, UiStrings.dwq()) +
                    UiStrings.EaA() + RowText(header, UiStrings.dwR()) + UiStrings.Eaa() +
                    DateTime.Now.ToString(UiStrings.Zr(), CultureInfo.InvariantCulture) +
                    UiStrings.EaB();
            }
            else
            {
                lblPeriod.Text =
                    UiStrings.EAt() + RowDate(header, UiStrings.dkb()) + UiStrings.EAU() +
                    RowDate(header, UiStrings.dkC());
                lblCashBox.Text =
                    UiStrings.Eab() + RowText(header, UiStrings.dwk()) + UiStrings.EAW() +
                    Money(RowDecimal(header, UiStrings.dwL()), currencyCaption) + UiStrings.EAw() +
                    Money(RowDecimal(header, UiStrings.dwO()), currencyCaption) + UiStrings.EAX() +
                    Money(RowDecimal(header, UiStrings.dwo()), currencyCaption);
                lblPayments.Text = BuildPaymentsText(result.PaymentSummary, currencyCaption);
                lblDiff.Text = BuildDifferenceText(header, currencyCaption);

                // Reset all auxiliary bands explicitly on every bind so reusing
                // this designer instance cannot retain stale diagnostic sections.
                lblLedgerTitle.Visible = false;
                lblLedgerTitle.Text = string.Empty;
                lblLedger.Visible = false;
                lblLedger.Text = string.Empty;
                lblDiagnosticsTitle.Visible = false;
                lblDiagnosticsTitle.Text = string.Empty;
                lblDiagnostics.Visible = false;
                lblDiagnostics.Text = string.Empty;
                lblFooter.Text = UiStrings.EaC() +
                    DateTime.Now.ToString(UiStrings.Zr(), CultureInfo.InvariantCulture) +
                    UiStrings.EaB();
            }

            ReportLayoutFitter.AdjustBandControls(this, 8f);
        }

        private static string BuildDifferenceText(DataRow h, string c)
        {
            if (h == null) return UiStrings.EmptyMarker();
            var sb = new StringBuilder();
            decimal cash = RowDecimal(h, UiStrings.dwL());
            decimal bank = RowDecimal(h, UiStrings.dwO());
            decimal refund = RowDecimal(h, UiStrings.dwj());
            decimal sales = RowDecimal(h, UiStrings.dwl());
            decimal diff = RowDecimal(h, UiStrings.dwM());
            sb.AppendLine(UiStrings.Eac() + Money(cash, c));
            sb.AppendLine(UiStrings.EaD() + Money(bank, c));
            sb.AppendLine(UiStrings.Ead() + Money(refund, c));
            sb.AppendLine(UiStrings.EaE() + Money(sales, c));
            string label = diff == 0m ? UiStrings.Eaf()
                : diff < 0m ? UiStrings.EaF() : UiStrings.Eae();
            sb.AppendLine(UiStrings.EaG() + Money(diff, c) + label);
            return sb.ToString().TrimEnd();
        }

        private static string BuildPaymentsText(DataTable table, string c)
        {
            if (table == null || table.Rows.Count == 0) return UiStrings.Eag();
            var sb = new StringBuilder();
            decimal total = 0m;
            foreach (DataRow r in table.Rows)
            {
                string e = RowText(r, UiStrings.dwY());
                string detail = RowText(r, UiStrings.aa());
                string n = string.IsNullOrWhiteSpace(detail) ? e : e + UiStrings.Er() + detail + UiStrings.EU();
                decimal amount = RowDecimal(r, UiStrings.Yh());
                total += amount;
                int automatic = 0;
                int.TryParse(RowText(r, UiStrings.czP()), out automatic);
                sb.AppendLine(UiStrings.EAa() + n);
                sb.AppendLine(UiStrings.EaH() + Money(amount, c) + UiStrings.Eah() + automatic.ToString() + UiStrings.KB());
                decimal purchase = RowDecimal(r, UiStrings.EAC());
                if (purchase != 0m)
                    sb.AppendLine(UiStrings.EaI() + Money(purchase, c) + UiStrings.Eai() +
                                  Money(RowDecimal(r, UiStrings.EAd()), c));
                sb.AppendLine();
            }
            sb.AppendLine(UiStrings.EaJ() + Money(total, c));
            return sb.ToString().TrimEnd();
        }

        private static string BuildDifferenceSummaryText(DataTable table, string c)
        {
            if (table == null || table.Rows.Count == 0) return UiStrings.EmptyMarker();
            var sb = new StringBuilder();
            bool opening = false;
            foreach (DataRow r in table.Rows)
            {
                string t = RowText(r, UiStrings.dHb());
                string n = RowText(r, UiStrings.Yi());
                decimal amount = RowDecimal(r, UiStrings.Yh());
                if (t == UiStrings.BVG() && !opening)
                {
                    sb.AppendLine();
                    sb.AppendLine(UiStrings.Eaj());
                    opening = true;
                }
                if (n == UiStrings.dwt() || n.IndexOf(UiStrings.bkO(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string label = amount == 0m ? UiStrings.EaL()
                        : amount < 0m ? UiStrings.Eak() : UiStrings.EaK();
                    sb.AppendLine(UiStrings.EAa() + n + UiStrings.KC() + Money(amount, c) + label);
                }
                else sb.AppendLine(UiStrings.ReferenceSeparator() + n + UiStrings.KC() + Money(amount, c));
            }
            return sb.ToString().TrimEnd();
        }

        private static string BuildLedgerText(DataTable table, string c)
        {
            if (table == null || table.Rows.Count == 0) return UiStrings.Eal();
            var sb = new StringBuilder(); int count = 0;
            foreach (DataRow r in table.Rows)
            {
                if (++count > 12) { sb.AppendLine(UiStrings.EaM()); break; }
                string n = RowText(r, UiStrings.aa());
                decimal v = RowDecimal(r, UiStrings.bfE());
                decimal doll = RowDecimal(r, UiStrings.aAY());
                sb.AppendLine(UiStrings.EAa() + n);
                sb.AppendLine(UiStrings.Eam() + Money(v, c) + UiStrings.EaN() + Money(doll, c));
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        private static string BuildDiagnosticsText(DataTable table)
        {
            if (table == null || table.Rows.Count == 0) return UiStrings.EmptyMarker();
            var sb = new StringBuilder(); int count = 0;
            foreach (DataRow r in table.Rows)
            {
                if (++count > 6) { sb.AppendLine(UiStrings.Ean()); break; }
                string level = RowText(r, UiStrings.Bzd()) == UiStrings.dwW() ?
                    UiStrings.EAI() : UiStrings.aor();
                sb.AppendLine(UiStrings.Li() + level + UiStrings.kZ() + RowText(r, UiStrings.aLu()));
            }
            return sb.ToString().TrimEnd();
        }

        private static string Money(decimal v, string c)
        {
            string s = (c == UiStrings.aEJ() || c == UiStrings.aam()) ? UiStrings.aam() : c ?? string.Empty;
            string n = v % 1m == 0m ? v.ToString(UiStrings.bfq(), CultureInfo.InvariantCulture)
                                    : v.ToString(UiStrings.EAi(), CultureInfo.InvariantCulture);
            return (n + UiStrings.FieldSeparator() + s).Trim();
        }

        private static decimal RowDecimal(DataRow r, string col)
        {
            if (r == null || r.Table == null) return 0m;
            if (!r.Table.Columns.Contains(col))
                throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.dxh() + col + UiStrings.EAJ()));
            if (r[col] == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(r[col], CultureInfo.InvariantCulture); }
            catch (FormatException) { return 0m; }
            catch (InvalidCastException) { return 0m; }
            catch (OverflowException) { return 0m; }
        }

        private static string RowText(DataRow r, string col)
        {
            try { return r != null && r.Table.Columns.Contains(col) && r[col] != DBNull.Value ? Convert.ToString(r[col]) : string.Empty; }
            catch { return string.Empty; }
        }

        private static string RowDate(DataRow r, string col)
        {
            try
            {
                if (r == null || !r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return UiStrings.EmptyMarker();
                var date = Convert.ToDateTime(r[col]);
                return date.ToString(UiStrings.Zr(), CultureInfo.InvariantCulture);
            }
            catch { return UiStrings.EmptyMarker(); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated layout

        private void InitializeComponent()
        {
            Detail = new DetailBand();
            lblCompanyName = new XRLabel();
            lblTitle = new XRLabel();
            lblShift = new XRLabel();
            lblPeriod = new XRLabel();
            lblCashBox = new XRLabel();
            lblPaymentsTitle = new XRLabel();
            lblPayments = new XRLabel();
            lblDiffTitle = new XRLabel();
            lblDiff = new XRLabel();
            lblLedgerTitle = new XRLabel();
            lblLedger = new XRLabel();
            lblDiagnosticsTitle = new XRLabel();
            lblDiagnostics = new XRLabel();
            lblFooter = new XRLabel();
            topMarginBand1 = new TopMarginBand();
            bottomMarginBand1 = new BottomMarginBand();
            ((System.ComponentModel.ISupportInitialize)this).BeginInit();

            Detail.Controls.AddRange(new XRControl[] {
            lblCompanyName,
            lblTitle,
            lblShift,
            lblPeriod,
            lblCashBox,
            lblPaymentsTitle,
            lblPayments,
            lblDiffTitle,
            lblDiff,
            lblLedgerTitle,
            lblLedger,
            lblDiagnosticsTitle,
            lblDiagnostics,
            lblFooter
            });
            Detail.Dpi = 254F;
            Detail.HeightF = 6531.504F;
            Detail.HierarchyPrintOptions.Indent = 50.8F;
            Detail.Name = UiStrings.WU();

            lblCompanyName.Dpi = 254F;
            lblCompanyName.Font = new DXFont(UiStrings.DefaultFontFamily(), 12F, DXFontStyle.Bold);
            lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            lblCompanyName.Name = UiStrings.dYk();
            lblCompanyName.SizeF = new System.Drawing.SizeF(698.4F, 205.74F);
            lblCompanyName.TextAlignment = TextAlignment.MiddleCenter;

            lblTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(34)))), ((int)(((byte)(34)))), ((int)(((byte)(34)))));
            lblTitle.Dpi = 254F;
            lblTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5F, DXFontStyle.Bold);
            lblTitle.ForeColor = System.Drawing.Color.White;
            lblTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 246.38F);
            lblTitle.Name = UiStrings.JY();
            lblTitle.SizeF = new System.Drawing.SizeF(698.4F, 118.9566F);
            lblTitle.TextAlignment = TextAlignment.MiddleCenter;

            lblShift.Dpi = 254F;
            lblShift.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            lblShift.LocationFloat = new DevExpress.Utils.PointFloat(0F, 377.3366F);
            lblShift.Name = UiStrings.EAj();
            lblShift.SizeF = new System.Drawing.SizeF(698.4F, 162.56F);
            lblShift.TextAlignment = TextAlignment.MiddleLeft;

            lblPeriod.Dpi = 254F;
            lblPeriod.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            lblPeriod.LocationFloat = new DevExpress.Utils.PointFloat(0F, 547.3566F);
            lblPeriod.Multiline = true;
            lblPeriod.Name = UiStrings.EAK();
            lblPeriod.SizeF = new System.Drawing.SizeF(698.4F, 297.18F);
            lblPeriod.TextAlignment = TextAlignment.MiddleLeft;

            lblCashBox.Dpi = 254F;
            lblCashBox.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            lblCashBox.LocationFloat = new DevExpress.Utils.PointFloat(0F, 859.9368F);
            lblCashBox.Multiline = true;
            lblCashBox.Name = UiStrings.EAk();
            lblCashBox.SizeF = new System.Drawing.SizeF(698.4F, 226.06F);
            lblCashBox.TextAlignment = TextAlignment.MiddleLeft;

            lblPaymentsTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            lblPaymentsTitle.Dpi = 254F;
            lblPaymentsTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblPaymentsTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 1099.997F);
            lblPaymentsTitle.Name = UiStrings.EAL();
            lblPaymentsTitle.SizeF = new System.Drawing.SizeF(698.4F, 96.41406F);
            lblPaymentsTitle.Text = UiStrings.EaO();
            lblPaymentsTitle.TextAlignment = TextAlignment.MiddleCenter;

            lblPayments.Dpi = 254F;
            lblPayments.Font = new DXFont(UiStrings.DefaultFontFamily(), 7.8F);
            lblPayments.LocationFloat = new DevExpress.Utils.PointFloat(0F, 1196.411F);
            lblPayments.Multiline = true;
            lblPayments.Name = UiStrings.EAM();
            lblPayments.SizeF = new System.Drawing.SizeF(698.4F, 1742.44F);
            lblPayments.TextAlignment = TextAlignment.TopLeft;

            lblDiffTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            lblDiffTitle.Dpi = 254F;
            lblDiffTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblDiffTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 2953.851F);
            lblDiffTitle.Name = UiStrings.EAm();
            lblDiffTitle.SizeF = new System.Drawing.SizeF(698.4F, 93.76831F);
            lblDiffTitle.Text = UiStrings.Eao();
            lblDiffTitle.TextAlignment = TextAlignment.MiddleCenter;

            lblDiff.Dpi = 254F;
            lblDiff.Font = new DXFont(UiStrings.DefaultFontFamily(), 8F);
            lblDiff.LocationFloat = new DevExpress.Utils.PointFloat(0F, 3052.619F);
            lblDiff.Multiline = true;
            lblDiff.Name = UiStrings.EAn();
            lblDiff.SizeF = new System.Drawing.SizeF(698.4F, 1160.78F);
            lblDiff.TextAlignment = TextAlignment.TopLeft;

            lblLedgerTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            lblLedgerTitle.Dpi = 254F;
            lblLedgerTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblLedgerTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 4228.399F);
            lblLedgerTitle.Name = UiStrings.EAO();
            lblLedgerTitle.SizeF = new System.Drawing.SizeF(698.4F, 104.3516F);
            lblLedgerTitle.Text = UiStrings.EaP();
            lblLedgerTitle.TextAlignment = TextAlignment.MiddleCenter;

            lblLedger.Dpi = 254F;
            lblLedger.Font = new DXFont(UiStrings.DefaultFontFamily(), 7.8F);
            lblLedger.LocationFloat = new DevExpress.Utils.PointFloat(0F, 4334.751F);
            lblLedger.Multiline = true;
            lblLedger.Name = UiStrings.EAo();
            lblLedger.SizeF = new System.Drawing.SizeF(698.4F, 1000.76F);
            lblLedger.TextAlignment = TextAlignment.TopLeft;

            lblDiagnosticsTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            lblDiagnosticsTitle.Dpi = 254F;
            lblDiagnosticsTitle.Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5F, DXFontStyle.Bold);
            lblDiagnosticsTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 5349.511F);
            lblDiagnosticsTitle.Name = UiStrings.EAP();
            lblDiagnosticsTitle.SizeF = new System.Drawing.SizeF(698.4F, 96.41406F);
            lblDiagnosticsTitle.Text = UiStrings.Eap();
            lblDiagnosticsTitle.TextAlignment = TextAlignment.MiddleCenter;

            lblDiagnostics.Dpi = 254F;
            lblDiagnostics.Font = new DXFont(UiStrings.DefaultFontFamily(), 7.8F);
            lblDiagnostics.LocationFloat = new DevExpress.Utils.PointFloat(0F, 5445.925F);
            lblDiagnostics.Multiline = true;
            lblDiagnostics.Name = UiStrings.EAp();
            lblDiagnostics.SizeF = new System.Drawing.SizeF(698.4F, 452.1201F);
            lblDiagnostics.TextAlignment = TextAlignment.TopLeft;

            lblFooter.Dpi = 254F;
            lblFooter.Font = new DXFont(UiStrings.DefaultFontFamily(), 7.8F);
            lblFooter.LocationFloat = new DevExpress.Utils.PointFloat(0F, 5936.146F);
            lblFooter.Multiline = true;
            lblFooter.Name = UiStrings.EAQ();
            lblFooter.SizeF = new System.Drawing.SizeF(698.4F, 553.7192F);
            lblFooter.TextAlignment = TextAlignment.MiddleCenter;

            topMarginBand1.Dpi = 254F;
            topMarginBand1.HeightF = 25.4F;
            topMarginBand1.Name = UiStrings.EAq();

            bottomMarginBand1.Dpi = 254F;
            bottomMarginBand1.HeightF = 25.4F;
            bottomMarginBand1.Name = UiStrings.EAR();

            Bands.AddRange(new DevExpress.XtraReports.UI.Band[] { Detail, topMarginBand1, bottomMarginBand1 });
            Dpi = 254F;
            Margins = new DXMargins(50.8F, 50.8F, 25.4F, 25.4F);
            PageHeight = 3000;
            PageWidth = 800;
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            RollPaper = true;
            ShowPrintMarginsWarning = false;
            SnapGridSize = 25F;
            Version = UiStrings.wm();
            ((System.ComponentModel.ISupportInitialize)this).EndInit();
        }

        #endregion
    }
}
