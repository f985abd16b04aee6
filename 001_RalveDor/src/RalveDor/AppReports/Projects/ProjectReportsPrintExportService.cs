using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Projects
{
    public sealed class ProjectReportsPrintExportService
    {
        // Column keys and texts its report callers name: each is its own name, nothing invented.
        public const string CodeColumnHeader = "CodeColumnHeader";
        public const string ColumnCode = "ColumnCode";
        public const string ColumnCollections = "ColumnCollections";
        public const string ColumnCompletionF = "ColumnCompletionF";
        public const string ColumnContractDate = "ColumnContractDate";
        public const string ColumnContractNo = "ColumnContractNo";
        public const string ColumnCost = "ColumnCost";
        public const string ColumnCostCenterCode = "ColumnCostCenterCode";
        public const string ColumnCostRatioP = "ColumnCostRatioP";
        public const string ColumnCustomer = "ColumnCustomer";
        public const string ColumnCustomerName = "ColumnCustomerName";
        public const string ColumnFunding = "ColumnFunding";
        public const string ColumnProfit = "ColumnProfit";
        public const string ColumnProjectContractValue = "ColumnProjectContractValue";
        public const string ColumnProjectDes = "ColumnProjectDes";
        public const string ColumnProjectId = "ColumnProjectId";
        public const string ColumnRemaining = "ColumnRemaining";
        public const string ColumnRevenueCal = "ColumnRevenueCal";
        public const string ColumnState = "ColumnState";
        public const string ColumnSumAdv = "ColumnSumAdv";
        public const string ColumnWipProject = "ColumnWipProject";
        public const string CustodyColumnHeader = "CustodyColumnHeader";
        public const string FiscalYearLabel = "FiscalYearLabel";
        public const string IdleTitle = "IdleTitle";
        public const string LoadFailedMessage = "LoadFailedMessage";
        public const string NoDataHint = "NoDataHint";
        public const string NoDataTitle = "NoDataTitle";
        public const string PrintCodeColumn = "PrintCodeColumn";
        public const string PrintInvoiceDateColumn = "PrintInvoiceDateColumn";
        public const string PrintPrimaryAmountColumn = "PrintPrimaryAmountColumn";
        public const string PrintProjectColumn = "PrintProjectColumn";
        public const string ProjectColumnHeader = "ProjectColumnHeader";

        private readonly CompanyInfo _companyInfo = new CompanyInfo();

        public XtraReport CreateReport(DataTable source, string title, string subTitle, DateTime from, DateTime to,
            IEnumerable<PrintColumn> columns, ProjectReportTemplate template)
        {
            if (source == null) throw new ArgumentNullException("source");
            // Null entries and columns without a FieldName are dropped before the count check, so
            // a list holding only such entries throws like an empty one.
            var activeColumns = (columns ?? new List<PrintColumn>()).Where(column => column != null && !string.IsNullOrWhiteSpace(column.FieldName)).ToList();
            if (activeColumns.Count == 0) throw new InvalidOperationException(AppText.GetString("msg_select_at_least_one_column_0018"));

            // Only Official gets the official styling. Any other value, including an undefined 0,
            // gets the analytical header and table styling, but only Analytical itself turns the
            // page landscape.
            var report = new XtraReport
            {
                Landscape = template == ProjectReportTemplate.Analytical,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = template == ProjectReportTemplate.Analytical ? new Margins(35, 35, 60, 60) : new Margins(40, 40, 55, 55),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            NormalizeWeights(activeColumns);
            // The widths sum to contentWidth because the weights now sum to 1. With the default
            // unit of hundredths of an inch, A4 landscape gives 1169 - 35 - 35 = 1099, and with
            // three weights of 0.4, 0.2 and 0.4 that yields 439.6, 219.8 and 439.6.
            var widths = activeColumns.Select(column => contentWidth * column.Weight).ToArray();

            DataTable data = BuildDisplayTable(source, activeColumns);
            report.DataSource = data;
            report.DataMember = data.TableName;

            report.Bands.Add(BuildHeader(contentWidth, title, subTitle, from, to, template));
            report.Bands.Add(BuildPageHeader(contentWidth, activeColumns, widths, template));
            // ConfigureReportFormatting finds the detail table through report.Bands, so it must
            // run after the detail band is added. Called earlier, it returns without attaching the
            // subtotal and deleted-row rules, and nothing reports it.
            report.Bands.Add(BuildDetail(report, widths, activeColumns, template));
            ConfigureReportFormatting(report);
            report.Bands.Add(BuildFooter(contentWidth, template));
            return report;
        }

        public XtraReport CreateClientStatementReport(ProjectClientStatement data, DataTable source, DateTime asOf,
            IEnumerable<ProjectReportsPrintExportService.PrintColumn> columns, ProjectReportTemplate template)
        {
            // A statement without Figures is rejected as a null data argument, since every header
            // and summary line reads from it.
            if (data == null || data.Figures == null) throw new ArgumentNullException("data");
            if (source == null) throw new ArgumentNullException("source");
            var activeColumns = (columns ?? new List<ProjectReportsPrintExportService.PrintColumn>()).Where(column => column != null && !string.IsNullOrWhiteSpace(column.FieldName)).ToList();
            if (activeColumns.Count == 0) throw new InvalidOperationException(AppText.GetString("msg_select_at_least_one_column_0018"));

            var f = data.Figures;
            var inv = CultureInfo.InvariantCulture;
            // A statement is always landscape, whatever the template. The template only changes
            // the header and table styling and the official footer flag.
            var report = new XtraReport
            {
                Landscape = true,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new Margins(40, 40, 55, 55),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            NormalizeWeights(activeColumns);
            var widths = activeColumns.Select(column => contentWidth * column.Weight).ToArray();

            DataTable sourceData = BuildDisplayTable(source, activeColumns);
            report.DataSource = sourceData;
            report.DataMember = sourceData.TableName;

            string client = string.IsNullOrWhiteSpace(f.CustomerName) ? AppText.GetString("ui_client_unspecified_0017") : f.CustomerName;
            string subtitle = AppText.GetString("ui_client_0019") + client + (string.IsNullOrWhiteSpace(f.ContractNo) ? string.Empty : AppText.GetString("ui_contract_number_0021") + f.ContractNo);
            // asOf is passed as both from and to, so the header shows a single date instead of a
            // period.
            var header = BuildHeader(contentWidth, AppText.GetString("ui_client_statement_of_account_filter_hint_0003") + f.CenterName, subtitle, asOf, asOf, template);

            // Both certified gross and net invoices count as progress, and the scope balance below
            // is measured against this sum. For a contract of 1,000,000 and progress of 1,050,000,
            // the scope balance is -50,000, which prints in parentheses.
            decimal progressValue = data.CertificatesGross + data.InvoicesNet;
            var summary = new List<KeyValuePair<string, string>>();
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_project_name_0198"), f.Caption));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_contract_type_0064"), data.ContractTypeText + (string.IsNullOrEmpty(data.PricingText) ? string.Empty : AppText.GetString("ui_punct_comma_0026") + data.PricingText)));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_contract_value_0024"), f.ContractValue > 0 ? Money(f.ContractValue) : AppText.GetString("special_na_dash_placeholder_0001")));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_contract_signing_date_0022"), data.ContractDate.HasValue ? data.ContractDate.Value.ToString("yyyy-MM-dd", inv) : AppText.GetString("special_not_recorded_label_0003")));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_start_date_0176"), f.StartDate.HasValue ? f.StartDate.Value.ToString("yyyy-MM-dd", inv) : AppText.GetString("special_not_recorded_label_0003")));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_planned_end_date_0163"), f.EndDate.HasValue ? f.EndDate.Value.ToString("yyyy-MM-dd", inv) : AppText.GetString("special_not_recorded_label_0003")));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_progress_percent_0168"), f.CompletionPercent.ToString("N2", inv) + AppText.GetString("ui_unit_percent_0067")));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_contract_retention_rate_0023"), data.ContractRetentionPercent.HasValue ? data.ContractRetentionPercent.Value.ToString("N2", inv) + AppText.GetString("ui_unit_percent_0067") : AppText.GetString("special_not_recorded_label_0003")));
            summary.Add(new KeyValuePair<string, string>(AppText.GetString("ui_advance_recovery_rate_0042"), data.ContractAdvanceRecoveryPercent.HasValue ? data.ContractAdvanceRecoveryPercent.Value.ToString("N2", inv) + AppText.GetString("ui_unit_percent_0067") : AppText.GetString("special_not_recorded_label_0003")));
            {
                var panelItems = summary;
                var panelHeight = header.HeightF;
                AddWrappedKeyValuePanel(header, contentWidth, ref panelHeight, panelItems, 3);
                header.HeightF = panelHeight + 8;
            }
            report.Bands.Add(header);
            report.Bands.Add(BuildPageHeader(contentWidth, activeColumns, widths, template));
            report.Bands.Add(BuildDetail(report, widths, activeColumns, template));
            ConfigureReportFormatting(report);

            var footer = new ReportFooterBand { KeepTogether = true };
            var stats = new List<KeyValuePair<string, string>>();
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_number_of_payment_certificates_0042"), data.CertificateCount.ToString(inv)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_certified_net_0039"), Money(progressValue)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_scope_balance_0047"), f.ContractValue > 0 ? Money(f.ContractValue - progressValue) : AppText.GetString("special_not_available_label_0002")));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_retention_held_0132"), Money(data.RetentionHeld)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_retention_released_0131"), Money(data.RetentionReleased)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_retention_outstanding_0133"), Money(data.RetentionOutstanding)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_advances_received_0026"), Money(data.AdvancesReceived)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_advances_recovered_0025"), Money(data.AdvancesRecovered)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_stat_national_residual_0010"), Money(data.AdvancesOutstanding)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_net_invoiced_0110"), Money(data.NetBilled)));
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_collections_certificates_0016"), Money(data.Collected)));
            // When BalanceDue has no value, the cell shows the unavailable-balance text with the
            // reason, so the statement never prints a figure it could not work out.
            stats.Add(new KeyValuePair<string, string>(AppText.GetString("ui_balance_due_0145"), data.BalanceDue.HasValue ? Money(data.BalanceDue.Value) : AppText.GetString("ui_insufficient_information_0012") + data.BalanceUnavailableReason + AppText.GetString("ui_punct_close_paren_0034")));

            var footerItems = stats;
            footer.Controls.Add(new XRLine { LocationF = new PointFloat(0, 4), SizeF = new SizeF(contentWidth, 1.5f), LineWidth = 1 });
            // The panel starts at 10, below the rule drawn at 4. Twelve stats take 4 rows, so the
            // footer ends at 10 + 80 + 10 = 100.
            var footerHeight = 10f;
            AddWrappedKeyValuePanel(footer, contentWidth, ref footerHeight, footerItems, 3);
            footer.HeightF = footerHeight + 10;
            report.Bands.Add(footer);
            report.Bands.Add(RalveDor.AppReports.Common.DaqiqReportFooter.Build(contentWidth, new RalveDor.AppReports.Common.DaqiqReportFooter.FooterOptions
            {
                IsOfficial = template == ProjectReportTemplate.Official,
                SignatureCaptions = new[] { AppText.GetString("sig_accountant_0018"), AppText.GetString("ui_administration_manager_0034"), AppText.GetString("ui_owner_0007") },
            }));

            return report;
        }

        /// <summary>
        /// Lays out the items in fixed cells, itemsPerRow to a row, filling from the right edge
        /// leftward to suit the right-to-left page. It starts at offset and moves offset below the
        /// last row. Rows are always 20 high and labels cannot grow, so long text is clipped
        /// instead of pushing later rows down.
        /// </summary>
        private static void AddWrappedKeyValuePanel(Band host, float width, ref float offset, List<KeyValuePair<string, string>> items, int itemsPerRow)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Clamping to 1 keeps the division below from running by zero.
            if (itemsPerRow < 1)
            {
                itemsPerRow = 1;
            }

            float cellWidth = width / itemsPerRow;

            for (int i = 0; i < items.Count; i++)
            {
                // Column 0 is the rightmost cell. With width 1099 and 3 per row, cellWidth is
                // about 366.3, so item 0 starts at x 735.7 and item 2 at x 3.
                int column = i % itemsPerRow;
                int row = i / itemsPerRow;
                // Only the last item is bold. In the statement footer the last item is the balance
                // due, so any new stat goes before it.
                host.Controls.Add(new XRLabel
                {
                    LocationF = new PointFloat(width - ((column + 1) * cellWidth) + 3, offset + (row * 20)),
                    SizeF = new SizeF(cellWidth - 6, 20),
                    Font = new Font("Tahoma", 9f, i == items.Count - 1 ? FontStyle.Bold : FontStyle.Regular),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight,
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    Text = items[i].Key + AppText.GetString("ui_delimiter_colon_comma_0003") + items[i].Value,
                    CanGrow = false
                });
            }

            // The offset grows by the row count rounded up: 12 items at 3 per row add 4 × 20 = 80,
            // and 10 items also add 80.
            offset += (((items.Count + itemsPerRow - 1) / itemsPerRow) * 20);
        }

        /// <summary>
        /// Negative amounts print as the absolute value in parentheses. Unlike numeric ledger
        /// cells, zero prints as a formatted zero and not as a dash.
        /// </summary>
        private static string Money(decimal value)
        {
            return value < 0 ? AppText.GetString("ui_punct_open_paren_0066") + Math.Abs(value).ToString(CompanyInfo.CurrencyFormat) + AppText.GetString("ui_punct_close_paren_0034") : value.ToString(CompanyInfo.CurrencyFormat);
        }

        /// <summary>
        /// Turns the columns' weights into fractions that sum to 1 and writes them back onto the
        /// caller's PrintColumn objects. A weight of zero or less counts as 1. For example, weights
        /// 2, 0 and 2 give a total of 5, so the fractions are 0.4, 0.2 and 0.4. A second call
        /// leaves the fractions as they are, because they already sum to 1.
        /// </summary>
        private static void NormalizeWeights(List<PrintColumn> columns)
        {
            float total = columns.Sum(column => column.Weight <= 0 ? 1 : column.Weight);
            if (total <= 0) total = columns.Count;
            foreach (var column in columns) column.Weight = (column.Weight <= 0 ? 1 : column.Weight) / total;
        }

        /// <summary>
        /// Every display column is a string, so numbers, dates and decimals are formatted here
        /// before binding and the report only prints text. Fields missing from the source come out
        /// empty. Two columns with the same FieldName make Columns.Add throw
        /// DuplicateNameException.
        /// </summary>
        private static DataTable BuildDisplayTable(DataTable source, List<PrintColumn> columns)
        {
            var data = new DataTable(AppText.GetString("ui_report_data_0019"));
            foreach (var column in columns) data.Columns.Add(column.FieldName, typeof(string));
            // The deleted-marker column is always added, even when the source lacks it, so that
            // the deleted-row rule's condition always has a column to read. A source without it
            // gets EmptyDeletedMarker on every row.
            data.Columns.Add(MelroliaReportDeletedMarker.ColumnName, typeof(string));
            foreach (DataRow row in source.Rows)
            {
                var display = data.NewRow();
                foreach (var column in columns) display[column.FieldName] = ReadValue(source, row, column.FieldName, column.Numeric);
                display[MelroliaReportDeletedMarker.ColumnName] = source.Columns.Contains(MelroliaReportDeletedMarker.ColumnName) ? Convert.ToString(row[MelroliaReportDeletedMarker.ColumnName]) : MelroliaAnalyticalReportStyle.EmptyDeletedMarker;
                data.Rows.Add(display);
            }
            return data;
        }

        /// <summary>
        /// Numeric columns follow the Numeric flag, whatever the source column's type. Zero prints
        /// as a dash and negatives print in parentheses. Convert.ToDecimal throws if a numeric
        /// field holds text that is not a number. DBNull, a null row or an unknown field give an
        /// empty string.
        /// </summary>
        private static string ReadValue(DataTable table, DataRow row, string field, bool numeric)
        {
            if (row == null || !table.Columns.Contains(field) || row[field] == DBNull.Value) return string.Empty;
            if (numeric)
            {
                decimal number = Convert.ToDecimal(row[field]);
                if (number == 0) return AppText.GetString("special_dash_symbol_0004");
                return number < 0
                    ? AppText.GetString("ui_punct_open_paren_0066") + Math.Abs(number).ToString(CompanyInfo.CurrencyFormat) + AppText.GetString("ui_punct_close_paren_0034")
                    : number.ToString(CompanyInfo.CurrencyFormat);
            }
            if (table.Columns[field].DataType == typeof(DateTime)) return Convert.ToDateTime(row[field]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (table.Columns[field].DataType == typeof(decimal)) return Convert.ToDecimal(row[field]).ToString("N2", CultureInfo.InvariantCulture);
            return Convert.ToString(row[field]);
        }

        private ReportHeaderBand BuildHeader(float width, string title, string subTitle, DateTime from, DateTime to, ProjectReportTemplate template)
        {
            // The company identity's name comes first, and the application settings are the
            // fallback. If both are empty, the official header prints placeholder text and the
            // analytical header prints nothing.
            string company = (RalveDor.Classes.MelroliaCompanyIdentity.NameOrEmpty ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(company))
            {
                company = AppSettings2.Default.ComName ?? string.Empty;
            }

            string period = from.Date == to.Date
                ? AppText.GetString("ui_date_label_0018") + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : AppText.GetString("ui_period_label_0019") + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + AppText.GetString("ui_descriptor_via_0014") + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            if (template == ProjectReportTemplate.Official)
            {
                var header = new ReportHeaderBand { HeightF = 110, KeepTogether = true };
                header.Controls.Add(new XRLabel
                {
                    LocationF = new PointFloat(0, 5),
                    SizeF = new SizeF(width, 20),
                    Font = new Font("Tahoma", 11, FontStyle.Bold),
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = Color.Black,
                    Text = AppText.GetString("ui_name_of_company_colon_0003") + (string.IsNullOrWhiteSpace(company) ? AppText.GetString("ui_descriptor_eman_erca_atad_0008") : company)
                });
                header.Controls.Add(new XRLabel
                {
                    LocationF = new PointFloat(0, 30),
                    SizeF = new SizeF(width, 26),
                    Font = new Font("Tahoma", 13.5f, FontStyle.Bold),
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = Color.Black,
                    Text = title ?? AppText.GetString("ui_official_report_0013")
                });
                if (!string.IsNullOrWhiteSpace(subTitle))
                {
                    header.Controls.Add(new XRLabel
                    {
                        LocationF = new PointFloat(0, 58),
                        SizeF = new SizeF(width, 18),
                        Font = new Font("Tahoma", 9.8f, FontStyle.Bold),
                        RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                        TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                        ForeColor = Color.Black,
                        Text = subTitle
                    });
                }
                header.Controls.Add(new XRLabel
                {
                    LocationF = new PointFloat(0, subTitle == null || string.IsNullOrWhiteSpace(subTitle) ? 62 : 79),
                    SizeF = new SizeF(width, 18),
                    Font = new Font("Tahoma", 9.5f),
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = Color.Black,
                    Text = period
                });
                header.Controls.Add(new XRLine
                {
                    LocationF = new PointFloat(0, 102),
                    SizeF = new SizeF(width, 1.5f),
                    LineWidth = 1,
                    ForeColor = Color.Black
                });
                return header;
            }

            var headerAnalytical = new ReportHeaderBand { HeightF = 136, KeepTogether = true };
            Image logo = RalveDor.Classes.MelroliaCompanyIdentity.Logo();
            // The logo is optional. The company name is pinned to the right edge, so the two do
            // not overlap on widths above 416.
            if (logo != null)
                headerAnalytical.Controls.Add(new XRPictureBox
                {
                    LocationF = new PointFloat(0, 4),
                    SizeF = new SizeF(96, 54),
                    Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                    Image = logo
                });
            headerAnalytical.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(width - 320, 6),
                SizeF = new SizeF(320, 22),
                Font = new Font("Tahoma", 11, FontStyle.Bold),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight,
                Text = company,
                ForeColor = Color.FromArgb(44, 62, 80)
            });
            headerAnalytical.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(0, 58),
                SizeF = new SizeF(width, 26),
                Font = new Font("Tahoma", 13.5f, FontStyle.Bold),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                Text = title ?? AppText.GetString("ui_official_report_0013"),
                ForeColor = Color.FromArgb(44, 62, 80)
            });
            // The subtitle slot is always added, even when empty, so the analytical header keeps
            // its fixed 136 height and line positions.
            headerAnalytical.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(0, 86),
                SizeF = new SizeF(width, 20),
                Font = new Font("Tahoma", 9.8f),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                Text = subTitle ?? string.Empty,
                ForeColor = Color.FromArgb(80, 90, 105)
            });
            headerAnalytical.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(0, 106),
                SizeF = new SizeF(width, 18),
                Font = new Font("Tahoma", 9.2f),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                Text = period + AppText.GetString("ui_punct_open_paren_0071"),
                ForeColor = Color.FromArgb(100, 110, 125)
            });
            headerAnalytical.Controls.Add(new XRLine
            {
                LocationF = new PointFloat(0, 128),
                SizeF = new SizeF(width, 2),
                LineWidth = 2,
                ForeColor = Color.FromArgb(44, 62, 80)
            });
            return headerAnalytical;
        }

        private PageHeaderBand BuildPageHeader(float width, List<PrintColumn> columns, float[] widths, ProjectReportTemplate template)
        {
            bool official = template == ProjectReportTemplate.Official;
            var band = new PageHeaderBand { HeightF = official ? 36 : 34 };
            var table = new XRTable
            {
                LocationF = new PointFloat(0, 0),
                SizeF = new SizeF(width, official ? 34 : 32),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderWidth = 1,
                BorderColor = official ? Color.Black : Color.Gainsboro,
                BackColor = official ? Color.White : MelroliaAnalyticalReportStyle.HeaderBack,
                ForeColor = official ? Color.Black : MelroliaAnalyticalReportStyle.HeaderFore
            };
            var row = new XRTableRow { HeightF = official ? 34 : 32 };
            for (int i = 0; i < columns.Count; i++)
            {
                row.Cells.Add(new XRTableCell
                {
                    Text = columns[i].Caption,
                    WidthF = widths[i],
                    Font = new Font("Tahoma", official ? 9 : 8.8f, FontStyle.Bold),
                    BackColor = official ? Color.White : MelroliaAnalyticalReportStyle.HeaderBack,
                    ForeColor = official ? Color.Black : MelroliaAnalyticalReportStyle.HeaderFore,
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    Multiline = true,
                    WordWrap = true,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    Padding = new PaddingInfo(3, 3, 1, 1)
                });
            }
            table.Rows.Add(row);
            // Both the page header and the detail table are built in column order with the same
            // widths and then go through the same ReverseTable call, so their cells line up.
            // Changing the order or widths in one of them means changing the other too.
            ArabicReportLayoutHelper.ReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        private DetailBand BuildDetail(XtraReport report, float[] widths, List<PrintColumn> columns, ProjectReportTemplate template)
        {
            bool official = template == ProjectReportTemplate.Official;
            var band = new DetailBand { HeightF = 26, KeepTogether = true };
            var table = new XRTable
            {
                LocationF = new PointFloat(0, 0),
                SizeF = new SizeF(report.PageWidth - report.Margins.Left - report.Margins.Right, 26),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No,
                Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderWidth = official ? 0.6f : 0.7f,
                BorderColor = official ? Color.Gainsboro : Color.LightGray
            };
            var row = new XRTableRow { HeightF = 26 };
            for (int i = 0; i < columns.Count; i++)
            {
                // Only non-numeric columns whose field name or caption is recognised as text may
                // grow and wrap. Every other cell keeps the fixed row height of 26.
                bool renderText = !columns[i].Numeric && (
                    ArabicReportLayoutHelper.IsTextField(columns[i].FieldName) ||
                    ArabicReportLayoutHelper.IsTextField(columns[i].Caption));

                var cell = new XRTableCell
                {
                    WidthF = widths[i],
                    Font = new Font("Tahoma", official ? 8.5f : 8),
                    TextAlignment = columns[i].Numeric || renderText ? DevExpress.XtraPrinting.TextAlignment.MiddleRight : DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    Padding = new PaddingInfo(3, 3, 1, 1),
                    CanGrow = renderText,
                    Multiline = renderText,
                    WordWrap = renderText
                };

                if (columns[i].Numeric)
                {
                    ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                }
                else if (renderText)
                {
                    cell.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
                }

                // The field name is placed inside brackets in the expression without changes, so
                // it must be a name the expression parser accepts as a field reference.
                cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + columns[i].FieldName + "]"));
                row.Cells.Add(cell);
            }

            table.Rows.Add(row);
            ArabicReportLayoutHelper.ReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        private static void ConfigureReportFormatting(XtraReport report)
        {
            DetailBand detail = report.Bands.OfType<DetailBand>().FirstOrDefault();
            XRTable detailTable = detail == null ? null : detail.Controls.OfType<XRTable>().FirstOrDefault();
            if (detailTable == null || detailTable.Rows.Count == 0) return;

            var subtotal = new FormattingRule
            {
                Name = AppText.GetString("ui_related_group_subtotal_0004"),
                Condition = MelroliaAnalyticalReportStyle.SubtotalRuleExpression
            };
            subtotal.Formatting.Font = new Font("Tahoma", 8.5f, FontStyle.Bold);
            subtotal.Formatting.BackColor = Color.FromArgb(238, 243, 250);
            var deleted = new FormattingRule
            {
                Name = AppText.GetString("ui_deleted_record_1011"),
                Condition = MelroliaAnalyticalReportStyle.DeletedRuleExpression
            };
            deleted.Formatting.ForeColor = Color.FromArgb(90, 100, 115);
            report.FormattingRuleSheet.Add(subtotal);
            report.FormattingRuleSheet.Add(deleted);
            // Row 0 is the only row in the detail table, so the rules attached to it apply to
            // every printed record.
            detailTable.Rows[0].FormattingRules.Add(subtotal);
            detailTable.Rows[0].FormattingRules.Add(deleted);
        }

        private PageFooterBand BuildFooter(float width, ProjectReportTemplate template)
        {
            return RalveDor.AppReports.Common.DaqiqReportFooter.Build(width, new RalveDor.AppReports.Common.DaqiqReportFooter.FooterOptions { IsOfficial = template == ProjectReportTemplate.Official });
        }

        /// <summary>
        /// Weight is relative on input. NormalizeWeights replaces it with the column's fraction of
        /// the content width.
        /// </summary>
        public sealed class PrintColumn
        {
            public string FieldName { get; set; }
            public string Caption { get; set; }
            public float Weight { get; set; }
            public bool Numeric { get; set; }
        }

        public enum ProjectReportTemplate
        {
            // Unknown and Cancel are named by the report callers (no template chosen / dialog cancelled).
            Unknown = 0,
            Analytical = 1,
            Official = 2,
            Cancel = 3
        }
    }
}
