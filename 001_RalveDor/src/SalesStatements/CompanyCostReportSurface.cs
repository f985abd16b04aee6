/*
 * Builds the company cost report as of one date for one cost center, grouped by section, with
 * toggles that add liabilities or equity or keep only the net figure. ConfigureFilters declares
 * the filter bar. LoadData reads the toggles, fetches a table through KashfHisab.GetCompanyCost
 * and passes it through DaqiqCompanyCostService.Prepare. It then turns the prepared rows into
 * section headers, detail rows, subtotals and a separate grand total. ApplyResult pushes those
 * rows, plus columns, chips, validation and a dynamic title, into the grid that BuildContent
 * created. Printing reuses the prepared table kept in PrintTable, so screen and paper come from
 * the same load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace SalesStatements
{
    /// <summary>
    /// تقرير كلفة الشركة حتى تاريخ محدد، مجمّع حسب القسم، مع خيار إدراج الخصوم
    /// وحقوق الملكية أو عرض الصافي فقط.
    /// </summary>
    internal sealed class CompanyCostReportSurface : ReportSurfaceBase<CompanyCostData>
    {
        /// <summary>
        /// Passed to the base constructor and reused as the Code of the printed report context.
        /// </summary>
        private const string ReportCode = "RptCompanyCost";
        private const string PaperTitle = "تقرير كلفة الشركة حتى التاريخ";

        /// <summary>
        /// Toggle keys must be identical in ConfigureFilters and LoadData; a key that does not
        /// match makes query.Toggle fall back to its false default.
        /// </summary>
        private const string KeyIncludeLiabilities = "includeLiab";
        private const string KeyIncludeEquity = "includeEquity";
        private const string KeyNetOnly = "netOnly";

        // مفاتيح أعمدة الشبكة.
        private const string KeyType = "AccountType";
        /// <summary>
        /// Each key names a value written with row.Set in LoadData and the column with the same key
        /// in BuildColumns, so both sides must change together. KeyType is also read as a source
        /// column name when the type display text is built.
        /// </summary>
        private const string KeyBalance = "Balance";
        private const string KeyPctSection = "PctSection";
        private const string KeyPctOfAssets = "PctOfAssets";

        /// <summary>
        /// Assigned only in BuildContent and used by ApplyResult, so BuildContent has to run before
        /// any result is applied.
        /// </summary>
        private StatementGrid _grid;

        public CompanyCostReportSurface(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReportCode, DaqiqCompanyCostService.ReportTitle)
        {
        }

        protected override string IdleTitle => "بانتظار تنفيذ التقرير";
        protected override string NoDataTitle => "لا توجد حسابات تحمل رصيدا بتاريخ الاستحقاق المحدد";
        protected override string NoDataHint => "جرّب تقديم تاريخ الكلفة أو تفعيل إحدى شاشتي التفصيل.";
        protected override string LoadFailedMessage => "تعذر تحميل تقرير كلفة الشركة.";

        // =====================================================================
        // الفلاتر
        // =====================================================================

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // AsOf mode means only the end date matters; LoadData uses query.DateTo truncated to
            // the day. All three toggles start off, which matches the defaults LoadData reads.
            bar.UseDateRange(ReportDateMode.AsOf, DaqiqCompanyCostService.DateToLabel)
                .UseCostCenter(DaqiqCompanyCostService.CostCenterLabel)
                .AddToggle(KeyIncludeLiabilities, DaqiqCompanyCostService.IncludeLiabilitiesLabel, false,
                    DaqiqCompanyCostService.IncludeLiabilitiesHint)
                .AddToggle(KeyIncludeEquity, DaqiqCompanyCostService.IncludeEquityLabel, false,
                    DaqiqCompanyCostService.IncludeEquityHint)
                .AddToggle(KeyNetOnly, DaqiqCompanyCostService.NetOnlyLabel, false,
                    DaqiqCompanyCostService.NetOnlyHint);

            // لا يُسمح بإدراج مراكز الكلفة الفرعية.
            bar.CostCenter.AllowIncludeChildren = false;
        }

        // =====================================================================
        // بناء المشهد ومصدر البيانات
        // =====================================================================

        protected override UIElement BuildContent()
        {
            // Sorting stays off because the grouping depends on row order: each Section row is
            // followed directly by its own detail and total rows.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = DaqiqCompanyCostService.CodeHeader,
                CodeWidth = 110,
                CaptionHeader = DaqiqCompanyCostService.AccountHeader,
                CaptionMinWidth = 260
            };

            _grid.ShowDrillColumn = false;

            // Registers the grid with the base as its primary grid before returning it as the
            // content.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override CompanyCostData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Reads the toggles with the same false defaults that the filter bar declares.
            bool includeLiabilities = query.Toggle(KeyIncludeLiabilities, false);
            bool includeEquity = query.Toggle(KeyIncludeEquity, false);
            bool netOnly = query.Toggle(KeyNetOnly, false);

            // The flags are stored on the result so that ApplyResult, BuildValidation and the
            // print builder all see the choices used for this load.
            var result = new CompanyCostData
            {
                IncludeLiabilities = includeLiabilities,
                IncludeEquity = includeEquity,
                NetOnly = netOnly
            };

            // The date is cut to midnight with .Date, and the cost center id from the query scopes
            // the fetch.
            DataTable source = new KashfHisab { CurrentCostCenterID = query.CostCenterId }
                .GetCompanyCost(query.DateTo.Date, includeLiabilities, includeEquity);
            // Checked after the fetch so that a cancelled load stops before the table is prepared
            // and walked.
            cancellationToken.ThrowIfCancellationRequested();

            DaqiqCompanyCostService.CompanyCostTotals totals;
            // Prepare applies the net-only choice and returns the totals through the out
            // parameter. The result may be null, which the next check handles.
            DataTable prepared = DaqiqCompanyCostService.Prepare(source, netOnly, out totals);

            result.Totals = totals;
            result.PrintTable = prepared;

            // On a null or empty prepared table the result keeps an empty Rows list and a null
            // Total, and HasData then reports no data.
            if (prepared == null || prepared.Rows.Count == 0)
            {
                return result;
            }

            // Collects the balance of every prepared row, total rows included, so the amount
            // format chosen later fits all of them.
            var balances = new List<decimal>();
            string currentSection = null;
            StatementRow currentHeader = null;
            int headerCounter = 0;

            foreach (DataRow dataRow in prepared.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                string section = Cell(dataRow, DaqiqCompanyCostService.ColumnSection);
                // A header is opened whenever the section text differs (ordinal) from the previous
                // row's section. Rows of a section must therefore be contiguous: sections A, A, B,
                // A produce three headers, s1, s2 and s3.
                if (currentHeader == null || !string.Equals(section, currentSection, StringComparison.Ordinal))
                {
                    currentSection = section;
                    headerCounter++;
                    // A blank section falls back to the generic SectionHeader caption. The counter
                    // gives unique keys s1, s2 and so on.
                    currentHeader = new StatementRow(
                        StatementRowKind.Section,
                        string.IsNullOrWhiteSpace(section) ? DaqiqCompanyCostService.SectionHeader : section, 0)
                    {
                        Key = "s" + headerCounter.ToString(Inv)
                    };
                    result.Rows.Add(currentHeader);
                }

                // Total rows whose type equals TotalTypeEquity become Total and other total rows
                // become Subtotal. Every other row is Detail. A total row with a blank name takes
                // the section text as its caption.
                bool isTotal = DaqiqCompanyCostService.IsTotalRow(dataRow);
                string type = Cell(dataRow, DaqiqCompanyCostService.ColumnAccountType);
                decimal balance = Amount(dataRow, DaqiqCompanyCostService.ColumnBalance);
                balances.Add(balance);

                var row = new StatementRow(
                    isTotal
                        ? (type == DaqiqCompanyCostService.TotalTypeEquity ? StatementRowKind.Total : StatementRowKind.Subtotal)
                        : StatementRowKind.Detail,
                    isTotal && string.IsNullOrWhiteSpace(Cell(dataRow, DaqiqCompanyCostService.ColumnName))
                        ? section
                        : Cell(dataRow, DaqiqCompanyCostService.ColumnName), 1)
                {
                    // The key uses the count of rows already added, headers included, so it is
                    // unique. The first detail row after header s1 gets c1, because Rows holds one
                    // element at that point.
                    Key = "c" + result.Rows.Count.ToString(Inv),
                    Code = Cell(dataRow, DaqiqCompanyCostService.ColumnCode),
                    Tag = dataRow
                };
                // Stored fractions are scaled to percent for the screen, so 0.125 becomes 12.5. A
                // null fraction stays null through the lifted multiplication.
                row.Set(KeyType, TypeDisplayName(Cell(dataRow, KeyType)))
                    .Set(KeyBalance, balance)
                    .Set(KeyPctSection, NullablePercent(dataRow, DaqiqCompanyCostService.ColumnPercentSection) * 100m)
                    .Set(KeyPctOfAssets, NullablePercent(dataRow, DaqiqCompanyCostService.ColumnPercentBase) * 100m);

                // Only non-total rows count as accounts, so subtotal and total rows do not inflate
                // AccountCount.
                if (!isTotal)
                {
                    result.AccountCount++;
                }

                result.Rows.Add(row);
            }

            // The format is derived from all collected balances, so it covers totals as well as
            // details.
            result.Format = ReportAmountFormat.ForValues(balances, null);
            // The grand total is kept apart from Rows and shown as a footer. Its value comes from
            // GrandTotal over the prepared table, not from summing the balances collected here.
            result.Total = new StatementRow(StatementRowKind.Grand, DaqiqCompanyCostService.GrandTotalLabel, 0)
            {
                Key = "total"
            };
            result.Total.Set(KeyBalance, DaqiqCompanyCostService.GrandTotal(prepared));

            // Validation depends only on the stored flags, not on the row values.
            result.Validation = BuildValidation(result);
            return result;
        }

        protected override bool HasData(CompanyCostData result)
        {
            // Data presence is judged from PrintTable, the same test the print builder applies
            // before printing.
            return result != null && result.PrintTable != null && result.PrintTable.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, CompanyCostData result)
        {
            // The format and columns are set again on every apply because the format depends on
            // the balances of this load.
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(BuildColumns());

            // The footer total is passed only when there are rows; otherwise the grid gets no
            // footer.
            _grid.SetRows(result.Rows,
                result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);

            // Starts from the query's own chips and always adds the composition chip. The net-only
            // chip is added only when that toggle was on.
            var chips = query.BuildChips(null, true).ToList();
            chips.Add(new ReportChip(DaqiqCompanyCostService.ChipNote, DaqiqCompanyCostService.ChipComposition,
                DescribeComposition(result), ReportChipTone.Neutral));
            if (result.NetOnly)
            {
                chips.Add(new ReportChip(DaqiqCompanyCostService.ChipNote, string.Empty,
                    DaqiqCompanyCostService.ChipNetOnly, ReportChipTone.Info));
            }
            SetChips(chips);

            // With no rows the validation panel shows the Empty state instead of the stored
            // messages.
            Shell.SetValidation(result.Rows.Count > 0 ? result.Validation : ReportValidationState.Empty);
            SetDynamicTitle(DaqiqCompanyCostService.TitlePrefix + CostAsOfDisplay(query, result));
        }

        // =====================================================================
        // الطباعة
        // =====================================================================

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Works only from the payload and query of the request. It throws when the payload is
            // not CompanyCostData, when its table is null or empty, or when the query is missing.
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                var result = request.Payload as CompanyCostData;
                ReportQuery query = request.Query;
                if (result == null || result.PrintTable == null || result.PrintTable.Rows.Count == 0 || query == null)
                {
                    throw new InvalidOperationException(DaqiqCompanyCostService.ChipNote);
                }

                // The subtitle joins the cost center scope text and the date and composition text
                // with the separator. Column order is forced right to left and landscape is
                // preferred.
                var context = new StandardGridPrintExportService.ReportContext
                {
                    Code = ReportCode,
                    Title = PaperTitle,
                    SubTitle = CostAsOfDisplay(query) + R.Separator + CostAsOfDisplay(query, result),
                    DateTo = query.DateTo,
                    PreferLandscape = true,
                    FooterNote = null,
                    ShowCompanyIdentity = true,
                    ShowCompanyLogo = true,
                    ForceRightToLeftColumnOrder = true
                };

                var service = new StandardGridPrintExportService();
                // The print uses PrintTable passed through WithTypeNames, together with the
                // PrintColumns list. The Official template maps to Official, and any other
                // template maps to Analytical.
                return service.CreateReport(
                    context,
                    DaqiqCompanyCostService.WithTypeNames(result.PrintTable),
                    PrintColumns(),
                    settings.Template == DaqiqPrintTemplate.Official
                        ? StandardGridPrintExportService.ReportTemplate.Official
                        : StandardGridPrintExportService.ReportTemplate.Analytical);
            });
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return null. The analytical template and landscape defaults are applied
            // only when a request exists.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        // =====================================================================
        // الأعمدة والملخص
        // =====================================================================

        private static string CostAsOfDisplay(ReportQuery query)
        {
            // A cost center id above zero with a non-blank name gives the prefixed name. Id 0, or
            // a blank name, gives the all-scope label.
            return query.CostCenterId > 0 && !string.IsNullOrWhiteSpace(query.CostCenterName)
                ? DaqiqCompanyCostService.ToleranceScopePrefix + query.CostCenterName
                : DaqiqCompanyCostService.ToleranceScopeAll;
        }

        private static string CostAsOfDisplay(ReportQuery query, CompanyCostData result)
        {
            // Date text formatted with the invariant culture, then the assets-only or
            // with-liabilities suffix, then the net suffix when net-only is on.
            return DaqiqCompanyCostService.SubTitlePrefix + query.DateTo.ToString(R.DateDisplayFormat, Inv)
                   + (result.IncludeLiabilities || result.IncludeEquity
                       ? DaqiqCompanyCostService.SubTitleWithLiabilities
                       : DaqiqCompanyCostService.SubTitleAssetsOnly)
                   + (result.NetOnly ? DaqiqCompanyCostService.SubTitleNetSuffix : string.Empty);
        }

        private static string DescribeComposition(CompanyCostData result)
        {
            // The assets-only wording applies only when both liabilities and equity are off.
            // Either toggle on selects the with-liabilities wording.
            if (!result.IncludeLiabilities && !result.IncludeEquity)
            {
                return DaqiqCompanyCostService.CompositionAssetsOnly;
            }
            return DaqiqCompanyCostService.CompositionWithLiabilities;
        }

        private static string TypeDisplayName(string type)
        {
            return DaqiqCompanyCostService.TypeDisplayName(type);
        }

        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            // Screen columns after the code and caption columns the grid itself provides. The keys
            // match the values set in LoadData.
            yield return new ReportColumnDefinition(KeyType, DaqiqCompanyCostService.TypeHeader,
                ReportColumnKind.Text)
            { Width = 104, MinWidth = 80, PrintWeight = 0.95f };
            yield return ReportColumnDefinition.Amount(KeyBalance, DaqiqCompanyCostService.BalanceHeader, null, 132);
            yield return ReportColumnDefinition.Percent(KeyPctSection, DaqiqCompanyCostService.PercentSectionHeader, null, 110);
            yield return ReportColumnDefinition.Percent(KeyPctOfAssets, DaqiqCompanyCostService.PercentBaseHeader, null, 116);
        }

        private static List<StandardGridPrintExportService.GridColumnDefinition> PrintColumns()
        {
            // Print columns read the prepared table directly. The two percentage columns use
            // PercentageValueIsFraction because the table holds raw fractions, while the screen
            // values were already scaled by 100.
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnNumber,
                    Caption = "#",
                    DataType = StandardGridPrintExportService.ColumnDataType.Integer,
                    WidthWeight = 0.55f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnSection,
                    Caption = DaqiqCompanyCostService.SectionHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 1.45f,
                    Alignment = DevExpress.Utils.HorzAlignment.Near
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnCode,
                    Caption = DaqiqCompanyCostService.CodeHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 0.95f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnName,
                    Caption = DaqiqCompanyCostService.AccountHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 2.35f,
                    Alignment = DevExpress.Utils.HorzAlignment.Near
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnAccountTypeName,
                    Caption = DaqiqCompanyCostService.TypeHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 0.95f,
                    Alignment = DevExpress.Utils.HorzAlignment.Center
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnBalance,
                    Caption = DaqiqCompanyCostService.BalanceHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount,
                    WidthWeight = 1f,
                    Alignment = DevExpress.Utils.HorzAlignment.Near,
                    FormatString = DaqiqCompanyCostService.Format2
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnPercentSection,
                    Caption = DaqiqCompanyCostService.PercentSectionHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Percentage,
                    WidthWeight = 0.95f,
                    Alignment = DevExpress.Utils.HorzAlignment.Near,
                    FormatString = DaqiqCompanyCostService.Format2,
                    PercentageValueIsFraction = true
                },
                new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = DaqiqCompanyCostService.ColumnPercentBase,
                    Caption = DaqiqCompanyCostService.PercentBaseHeader,
                    DataType = StandardGridPrintExportService.ColumnDataType.Percentage,
                    WidthWeight = 0.95f,
                    Alignment = DevExpress.Utils.HorzAlignment.Near,
                    FormatString = DaqiqCompanyCostService.Format2,
                    PercentageValueIsFraction = true
                }
            };
        }

        private static ReportValidationState BuildValidation(CompanyCostData result)
        {
            var messages = new List<ReportValidationMessage>();

            // Net-only yields a warning whose detail text depends on whether equity was included.
            if (result.NetOnly)
            {
                messages.Add(new ReportValidationMessage(
                    ReportValidationStatus.Warning,
                    DaqiqCompanyCostService.ValidationNetOnlyTitle,
                    DaqiqCompanyCostService.ValidationNetOnlyDetail
                        + (result.IncludeEquity
                            ? DaqiqCompanyCostService.ValidationNetOnlyIncludingEquity
                            : DaqiqCompanyCostService.ValidationNetOnlyClosing)));
            }

            // Leaving both liabilities and equity off yields an informational message.
            if (!result.IncludeLiabilities && !result.IncludeEquity)
            {
                messages.Add(new ReportValidationMessage(
                    ReportValidationStatus.Info,
                    DaqiqCompanyCostService.ValidationAssetsOnlyTitle,
                    DaqiqCompanyCostService.ValidationAssetsOnlyDetail));
            }

            // Overall status is Warning if any message is a warning, Info if there is any message
            // at all, and Ready otherwise. Net-only with both toggles off gives two messages and
            // status Warning.
            return new ReportValidationState(
                messages.Any(m => m.Severity == ReportValidationStatus.Warning)
                    ? ReportValidationStatus.Warning
                    : messages.Count > 0 ? ReportValidationStatus.Info : ReportValidationStatus.Ready,
                messages);
        }

        private static string Cell(DataRow row, string column)
        {
            // A null row, a missing column or DBNull all give an empty string, so comparisons and
            // captions never see null.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        private static decimal Amount(DataRow row, string column)
        {
            // A null row or missing column gives 0, and a value ToDecimal cannot convert also
            // gives 0 through the null-coalescing fallback.
            if (row == null || !row.Table.Columns.Contains(column))
            {
                return 0;
            }
            return ReportAmountFormat.ToDecimal(row[column]) ?? 0;
        }

        private static decimal? NullablePercent(DataRow row, string column)
        {
            // Returns null instead of 0 for a missing column or DBNull, so an empty percentage
            // cell stays empty on screen.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }
            return ReportAmountFormat.ToDecimal(row[column]);
        }

        /// <summary>
        /// Invariant culture for row keys and date text, so they do not vary with the user's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
