/*
 * Builds an equity-changes statement with current and comparative columns, in either a detailed or
 * a summary layout. LoadData runs on a worker with a cancellation token. It asks
 * EquityChangesComparisonService for a DataTable, reconciles that table, reads metadata from its
 * ExtendedProperties and turns each data row into a StatementRow inside an EquityChangesModel.
 * ApplyResult then pushes that model into the grid, the two banners, the footnote and the
 * reconciliation strip. CreatePrintBuilder hands the same model's raw table to
 * EquityChangesReportBuilder, so printing relies on LoadData having stored Table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DataTable = System.Data.DataTable;
using InvalidOperationException = System.InvalidOperationException;

namespace SalesStatements
{
    /// <summary>
    /// بيان التغيرات في حقوق الملكية مع عمودي المقارنة، بعرض تفصيلي أو مُجمّع.
    /// </summary>
    sealed class EquityChangesComparisonReport
        : ReportSurfaceBase<EquityChangesModel>
    {
        /// <summary>
        /// Settings key for this report; the layout and hide-zero keys below name filter-bar values
        /// that LoadData reads back through ReportQuery.
        /// </summary>
        private const string ReportKeyName = "RptEquityChangesComparison";
        private const string KeyLayout = "layout";
        private const string KeyHideZero = "hideZero";
        private const string LayoutDetailed = "detailed";
        private const string LayoutSummary = "summary";
        // Hidden screen name, icon and filter captions: each returns its own name.
        private const string ReportName = nameof(ReportName);
        private const string ReportIcon = nameof(ReportIcon);
        private const string QueryName = nameof(QueryName);
        private const string QLabel = nameof(QLabel);
        private const string QCostCenter = nameof(QCostCenter);
        private const string QHideZero = nameof(QHideZero);
        /// <summary>
        /// Passed unchanged to the service constructor in LoadData; this file does nothing else
        /// with it.
        /// </summary>
        private const int ClosingRegHeadType = 7;

        /// <summary>
        /// Shown twice: in the footer strip under the grid and as the tooltip of the
        /// non-controlling-interest column in either layout.
        /// </summary>
        private const string NciFootnote =
            "* يدرج حقل صافي الزيادة في حقوق الأقلية في الشركات القابضة والتابعة فقط";

        /// <summary>
        /// Invariant culture for every date format and parse here, so yyyy-MM-dd text and metadata
        /// parsing do not depend on the user's regional settings.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Columns read from each detailed data row, in the same order DetailedGridColumns shows
        /// them. A key added here without a matching column is still stored on the row and counted
        /// for the amount format, but never shown.
        /// </summary>
        private static readonly string[] DetailedAmountKeys =
        {
            EquityChangesComparisonService.OpeningKey, EquityChangesComparisonService.OpeningPreviousKey,
            EquityChangesComparisonService.Reserve1Key, EquityChangesComparisonService.Reserve1PreviousKey,
            EquityChangesComparisonService.Reserve2Key, EquityChangesComparisonService.Reserve2PreviousKey,
            EquityChangesComparisonService.Reserve3Key, EquityChangesComparisonService.Reserve3PreviousKey,
            EquityChangesComparisonService.Reserve7Key, EquityChangesComparisonService.TotalKey
        };

        /// <summary>
        /// Summary counterpart of the list above, matched one-to-one by SummaryGridColumns; the
        /// dividend and non-controlling columns exist only in this layout.
        /// </summary>
        private static readonly string[] SummaryAmountKeys =
        {
            EquityChangesComparisonService.OpeningKey, EquityChangesComparisonService.OpeningPreviousKey,
            EquityChangesComparisonService.CurrentKey, EquityChangesComparisonService.PreviousKey,
            EquityChangesComparisonService.DividendsKey, EquityChangesComparisonService.NciKey,
            EquityChangesComparisonService.TotalKey
        };

        StatementGrid _grid;
        Border _statusBar;
        TextBlock _statusGlyph;
        TextBlock _statusText;
        Border _openingBar;
        TextBlock _openingGlyph;
        TextBlock _openingText;
        Border _footnote;
        ReconciliationStrip _reconciliation;
        /// <summary>
        /// Keeps OnFiltersReady from attaching its handlers a second time if the base calls it
        /// again; duplicate handlers would trigger several reloads per change.
        /// </summary>
        bool _reloadWired;

        public EquityChangesComparisonReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReportName, ReportIcon)
        {
        }

        protected override string NoDataTitle
        {
            get { return "لا يوجد بيان تغيرات في حقوق الملكية."; }
        }

        protected override string NoDataHint
        {
            get { return "تأكد من إدخال القيود الختامية للفترة المحددة."; }
        }

        protected override string LoadFailedMessage
        {
            get { return "تعذّر إنشاء بيان التغيرات في حقوق الملكية."; }
        }

        protected override ReportOfficialGate OfficialGate
        {
            get { return ReportOfficialGate.BlockOnDanger; }
        }

        protected override bool ShowFinancialTemplateButton
        {
            get { return true; }
        }

        protected override string OutputTitle
        {
            // Before the first load there is no layout to name, so the base report title is used
            // instead.
            get { return LoadedResult == null ? ReportTitle : EquityChangesReportBuilder.TitleFor(LoadedResult.Layout); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Chains fiscal year, as-of date, a layout choice that defaults to detailed, cost
            // center and a hide-zero toggle that defaults to on; LoadData reads the same keys and
            // defaults back.
            bar.UseFiscalYear(QueryName)
                .UseDateRange(ReportDateMode.AsOf, QFrmReportFilters.DateFromLowerBound())
                .AddChoice(
                    KeyLayout,
                    QLabel,
                    new[]
                    {
                        ReportOptions.Item(LayoutDetailed, "تفصيلي"),
                        ReportOptions.Item(LayoutSummary, "مُجمّع")
                    },
                    LayoutDetailed,
                    "التفصيلي لعناصر حقوق الملكية، والمُجمّع للسنة المالية بين تاريخي بدء الفترة وفترة التقرير.",
                    true)
                .UseCostCenter(QCostCenter)
                .AddToggle(KeyHideZero, QHideZero, true,
                    "إخفاء العناصر الصفرية في العمودين الحالي والسابق. ينفذ في الخادم ويطبق قبل محاذاة إجمالي الأرصدة المتكررة مع المصارد.");
            // Set after the chain because it is a property of the cost-center control that
            // UseCostCenter creates.
            bar.CostCenter.AllowIncludeChildren = true;
        }

        protected override UIElement BuildContent()
        {
            // Five stacked rows: status banner, manual-opening banner, the grid taking all
            // remaining height, NCI footnote, and reconciliation strip; each element below is
            // placed by Grid.SetRow into its row.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            // Only the top banner gets rounded upper corners; the opening banner sits directly
            // beneath it with square corners.
            _statusBar = BuildBanner(out _statusGlyph, out _statusText,
                new CornerRadius(11, 11, 0, 0));
            grid.Children.Add(_statusBar);

            _openingBar = BuildBanner(out _openingGlyph, out _openingText, new CornerRadius(0));
            Grid.SetRow(_openingBar, 1);
            grid.Children.Add(_openingBar);

            _grid = new StatementGrid
            {
                AllowSorting = false,
                ShowDrillColumn = false,
                CodeHeader = "م",
                CaptionHeader = "البند",
                CodeWidth = 96,
                CaptionMinWidth = 220
            };
            Grid.SetRow(_grid, 2);
            grid.Children.Add(_grid);
            // Registers the grid with the base class as the report's main grid.
            PrimaryGrid = _grid;

            // Starts collapsed; ApplyResult shows it only when some row carries a non-zero
            // non-controlling amount.
            _footnote = new Border
            {
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 6, 14, 7),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = NciFootnote,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ReportBrushes.Muted,
                    TextAlignment = TextAlignment.Left,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            Grid.SetRow(_footnote, 3);
            grid.Children.Add(_footnote);

            _reconciliation = new ReconciliationStrip();
            Grid.SetRow(_reconciliation, 4);
            grid.Children.Add(_reconciliation);

            return grid;
        }

        protected override void OnFiltersReady()
        {
            // Runs the wiring once only; the flag is set before the handlers are attached.
            if (_reloadWired)
                return;
            _reloadWired = true;
            var layout = Filters.ChoiceControl(KeyLayout);
            // Changing the layout, the hide-zero toggle or the cost center reloads at once, but
            // ReloadIfLoaded suggests nothing runs before a first load.
            if (layout != null)
                layout.Changed += () => ReloadIfLoaded();

            var hide = Filters.ToggleBox(KeyHideZero);
            if (hide != null)
            {
                // Both events go to the same handler, so ticking and unticking the box each
                // reload.
                hide.Checked += HideBox_OnCheckedChanged;
                hide.Unchecked += HideBox_OnCheckedChanged;
            }

            if (Filters.CostCenter != null)
                Filters.CostCenter.Changed += () => ReloadIfLoaded();
        }

        private void HideBox_OnCheckedChanged(object sender, RoutedEventArgs e)
        {
            ReloadIfLoaded();
        }

        protected override EquityChangesModel LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Any layout value other than "summary" (compared ignoring case), including a missing
            // one, falls back to Detailed.
            var layout = string.Equals(
                query.Choice(KeyLayout, LayoutDetailed), LayoutSummary, StringComparison.OrdinalIgnoreCase)
                ? EquityChangesComparisonService.EquityChangesLayoutMode.Summary
                : EquityChangesComparisonService.EquityChangesLayoutMode.Detailed;
            // Hide-zero is passed into the service query, so zero rows are filtered when the table
            // is built, not afterwards.
            bool hideZero = query.Toggle(KeyHideZero, true);

            var result = new EquityChangesModel
            {
                Layout = layout,
                AsOf = query.DateTo
            };

            System.Data.DataTable table;
            using (var helper = new DatabaseAccess())
            {
                // Everything that needs the database connection stays inside this using block.
                // That includes the fiscal-year fallbacks below, which may query through the same
                // service.
                var service = new EquityChangesComparisonService(helper, ClosingRegHeadType);
                table = service.GetEquityChangesStatementWithComparative(
                    query.FiscalYearId, query.DateTo, query.CostCenterId, hideZero, layout, true);
                // Checked after each database step so a cancelled load stops before any more work
                // is done.
                cancellationToken.ThrowIfCancellationRequested();

                if (table != null)
                {
                    // Reconciliation runs only when the service returned a table; on null the
                    // model keeps its default Reconciliation.
                    result.Reconciliation = new FinancialStatementsCrossCheckService(helper).ReconcileStatement(
                        FinancialStatementKind.EquityChanges,
                        table,
                        new ReconciliationScope
                        {
                            FiscalYearId = query.FiscalYearId,
                            AsOf = query.DateTo,
                            CostCenterId = query.CostCenterId
                        },
                        cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // MetaDate accepts a null table and returns null. The fiscal start then falls back
                // first to the selected fiscal year and finally to a database lookup by id.
                DateTime? fiscalStart = MetaDate(table, EquityChangesComparisonService.MetaFiscalStart);
                if (fiscalStart.HasValue)
                    result.FiscalStart = fiscalStart.Value;
                else if (query.FiscalYear != null)
                    result.FiscalStart = query.FiscalYear.Start;
                else
                    result.FiscalStart = service.GetFiscalYearStartDate(query.FiscalYearId).Date;

                // The fiscal end is never read from the table: it comes from the selected fiscal
                // year, or from the database when no year object is present.
                result.FiscalEnd = query.FiscalYear != null
                    ? (DateTime?)query.FiscalYear.End
                    : service.GetFiscalYearEndDate(query.FiscalYearId);
            }

            result.Table = table;

            // With no table the model has no rows and no Total, so HasData reports no data and the
            // no-data view is shown.
            if (table == null)
                return result;

            // A date stored in the table overrides the query date, so captions match the date the
            // service actually used.
            DateTime? asOf = MetaDate(table, EquityChangesComparisonService.MetaAsOf);
            if (asOf.HasValue)
                result.AsOf = asOf.Value;

            // ManualOpening is true only when the opening-source metadata equals the service's
            // manual constant, ignoring case; ApplyResult then shows a chip and the opening
            // banner.
            result.ManualOpening = string.Equals(
                MetaString(table, EquityChangesComparisonService.MetaOpeningSource),
                EquityChangesComparisonService.OpeningSourceManual,
                StringComparison.OrdinalIgnoreCase);
            result.ManualOpeningAsOf = MetaDate(table, EquityChangesComparisonService.MetaOpeningAsOf);

            object nci = table.ExtendedProperties.ContainsKey(EquityChangesComparisonService.MetaHasNciMvmt)
                ? table.ExtendedProperties[EquityChangesComparisonService.MetaHasNciMvmt]
                : null;
            // The non-controlling column stays visible unless the metadata holds an explicit
            // boolean false. A missing key gives null, which is not a bool, so the column is
            // shown; a stored false hides it.
            result.ShowNonControllingInterests = !(nci is bool hasNci) || hasNci;

            // Collects every non-null amount from both tables so that ReportAmountFormat.ForValues
            // can choose a single number format for the whole grid.
            var values = new List<decimal>();
            string[] keys = layout == EquityChangesComparisonService.EquityChangesLayoutMode.Detailed
                ? DetailedAmountKeys
                : SummaryAmountKeys;
            // Optional second table carried inside the main table's metadata. When it exists and
            // has rows, the statement is split into two titled sections.
            DataTable changeTypes = table.ExtendedProperties.ContainsKey(EquityChangesComparisonService.MetaChangeTypes)
                ? table.ExtendedProperties[EquityChangesComparisonService.MetaChangeTypes] as DataTable
                : null;
            bool hasChangeTypes = changeTypes != null && changeTypes.Rows.Count > 0;
            // Shared through ref by both AppendRows calls, so row numbers keep counting into the
            // second table and the fallback keys stay distinct.
            var visibleRowNumber = 0;
            if (hasChangeTypes)
            {
                // Heading of the first section, showing the fiscal start through the as-of date;
                // it is added only when the second section exists.
                result.Rows.Add(new StatementRow(
                    StatementRowKind.Section,
                    "تعريف أنواع الحركات ضمن السنة المالية "
                        + MelroliaFormats.FormatDate(result.FiscalStart) + " — " + MelroliaFormats.FormatDate(result.AsOf),
                    0)
                {
                    Key = "equity_change_types_title"
                });
            }
            // The main table's total row is pulled out into the pinned footer only when there is
            // no change-types section; otherwise it stays inline with the other rows.
            AppendRows(table, layout, keys, string.Empty, !hasChangeTypes, result, values, ref visibleRowNumber,
                cancellationToken);

            if (hasChangeTypes)
            {
                result.Rows.Add(new StatementRow(
                    StatementRowKind.Section,
                    TitleOf(table, changeTypes),
                    0)
                {
                    Key = "changes_in_equity_title"
                });
                // The "CT:" prefix keeps these row keys apart from the main table's keys even
                // where the codes are the same.
                AppendRows(changeTypes, layout, keys, "CT:", false, result, values, ref visibleRowNumber,
                    cancellationToken);
            }

            result.Format = ReportAmountFormat.ForValues(values);
            // Validation, inline status and tooltip are all taken from the main table only, not
            // from the change-types table.
            result.Validation = ReportValidationState.FromDataTable(table);
            result.InlineStatus = AccountingValidationUiHelper.BuildInlineStatus(table) ?? string.Empty;
            result.StatusTooltip = StatusTooltip(table);
            return result;
        }

        private static void AppendRows(
            DataTable table,
            EquityChangesComparisonService.EquityChangesLayoutMode layout,
            string[] keys,
            string keyPrefix,
            bool collectTotal,
            EquityChangesModel result,
            List<decimal> values,
            ref int visibleRowNumber,
            CancellationToken cancellationToken)
        {
            // Turns each data row into a StatementRow, writes the amounts for the layout's keys,
            // and either adds the row or pins it as the total.
            foreach (DataRow dataRow in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                visibleRowNumber++;
                // A row counts as a total if its total flag is true or its type text is "Total"
                // (ignoring case); either check alone is enough.
                bool isTotal = BoolOf(dataRow, QDEquityChange._A_Total)
                    || string.Equals(TextOf(dataRow, QDEquityChange._A_RegHeadType), "Total", StringComparison.OrdinalIgnoreCase);
                bool hasNciAdjustment = BoolOf(dataRow, QDEquityChange._A_HasNciMvmt);
                StatementRow row = layout == EquityChangesComparisonService.EquityChangesLayoutMode.Detailed
                    ? DetailedRow(dataRow, isTotal, hasNciAdjustment, visibleRowNumber)
                    : SummaryRow(dataRow, isTotal, hasNciAdjustment, visibleRowNumber);
                // The prefix is applied after the row is built, so it covers both real codes and
                // the row_n or summary_n fallback keys.
                if (keyPrefix.Length > 0)
                    row.Key = keyPrefix + row.Key;
                foreach (string key in keys)
                {
                    // AmountOf returns null for a column the table lacks; the null is still stored
                    // on the row, but it is not added to the format values.
                    decimal? amount = AmountOf(dataRow, key);
                    row.Set(key, amount);
                    if (amount.HasValue)
                        values.Add(amount.Value);
                    // Any non-zero amount in either non-controlling column turns the footnote on.
                    // The 0.005 threshold ignores rounding dust: 0.004 is ignored, while 0.01 or
                    // -0.01 counts.
                    if (amount.HasValue &&
                        (key == EquityChangesComparisonService.Reserve7Key ||
                         key == EquityChangesComparisonService.NciKey) &&
                        Math.Abs(amount.Value) > 0.005m)
                    {
                        result.HasNonControllingInterest = true;
                    }
                }
                // Only the first total is pinned, and only when collectTotal is set. A second
                // total, or any total in the change-types table, becomes an ordinary row.
                if (isTotal && collectTotal && result.Total == null)
                    result.Total = row;
                else
                    result.Rows.Add(row);
            }
        }

        private static string TitleOf(DataTable table, DataTable changeTypes)
        {
            DateTime? start = MetaDate(table, EquityChangesComparisonService.MetaPeriodStart);
            DateTime? end = MetaDate(table, EquityChangesComparisonService.MetaPeriodEnd);
            // An ordinal, case-sensitive match against the service constant decides which date
            // suffix the second section's title gets.
            bool animatedChartIsOfficial = string.Equals(
                MetaString(changeTypes, EquityChangesComparisonService.MetaBalancedMapStyle),
                EquityChangesComparisonService.BalancedMapAnimatedChart,
                StringComparison.Ordinal);
            string title = "تعريف أنواع الحركات — الرسم البياني المتحرك المعتمد";
            if (animatedChartIsOfficial)
            {
                // When the style matches, only the period end date is added, or a bare suffix if
                // that date is missing.
                title += end.HasValue
                    ? " للسنة المالية " + MelroliaFormats.FormatDate(end.Value)
                    : " للسنة المالية";
            }
            else if (start.HasValue && end.HasValue)
            {
                title += " للفترة من " + MelroliaFormats.FormatDate(start.Value) + " — " + MelroliaFormats.FormatDate(end.Value);
            }
            // A validation reason, if present, is added to the end of the title in every case.
            string validation = MetaString(table, EquityChangesComparisonService.MetaValidationReason);
            if (!string.IsNullOrWhiteSpace(validation))
                title += " — " + validation;
            return title;
        }

        private static StatementRow DetailedRow(DataRow dataRow, bool isTotal, bool hasNciAdjustment, int rowNumber)
        {
            string code = TextOf(dataRow, QDEquityChange._A_Code).Trim();
            string caption = TextOf(dataRow, QDEquityChange._A_Caption);
            // Indentation comes from code length beyond three characters, capped at 4. For
            // example, "1101" gives level 1, "11010203" gives min(5,4) = 4, and "11" or a total
            // row gives 0.
            int level = isTotal || code.Length <= 3 ? 0 : Math.Min(code.Length - 3, 4);
            // Totals become grand totals. Rows flagged with an NCI adjustment are shown as a
            // header at level 0 or a subtotal deeper down. All other rows are details.
            StatementRowKind kind = isTotal
                ? StatementRowKind.GrandTotal
                : hasNciAdjustment
                    ? (level == 0 ? StatementRowKind.Header : StatementRowKind.Subtotal)
                    : StatementRowKind.Detail;
            return new StatementRow(kind, caption, level)
            {
                Key = code.Length > 0 ? code : "row_" + rowNumber.ToString(Inv),
                Code = code,
                Tag = dataRow
            };
        }

        private static StatementRow SummaryRow(DataRow dataRow, bool isTotal, bool hasNciAdjustment, int rowNumber)
        {
            // Summary rows are never indented. The kind follows the same total and NCI rules as
            // the detailed layout, but with no header case.
            StatementRowKind kind = isTotal
                ? StatementRowKind.GrandTotal
                : hasNciAdjustment ? StatementRowKind.Subtotal : StatementRowKind.Detail;
            return new StatementRow(kind, TextOf(dataRow, QDEquityChange._A_Category), 0)
            {
                Key = "summary_" + rowNumber.ToString(Inv),
                Tag = dataRow
            };
        }

        protected override bool HasData(EquityChangesModel result)
        {
            // A result that contains only a pinned total still counts as data.
            return result != null && (result.Rows.Count > 0 || result.Total != null);
        }

        protected override void ApplyResult(ReportQuery query, EquityChangesModel result)
        {
            bool detailed = result.IsDetailed;
            _grid.CaptionHeader = detailed ? "البند" : "فئات حقوق الملكية";
            _grid.CaptionMinWidth = detailed ? 220 : 300;
            // The code column and the wider caption belong to the detailed layout only; the
            // summary layout shows category names instead.
            _grid.ShowCodeColumn = detailed;
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(detailed ? DetailedGridColumns(result) : SummaryGridColumns(result));
            // The footer array is passed only when a total was pinned; otherwise null is passed
            // and the grid gets no footer rows.
            _grid.SetRows(result.Rows, result.Total != null ? new[] { result.Total } : null);

            bool shown = HasData(result);
            var chips = query.BuildChips().ToList();
            // Manual openings add a warning chip next to the normal filter chips, including the
            // opening date when the table supplied one.
            if (result.ManualOpening)
            {
                chips.Add(new ReportChip(ReportGlyphs.Warning, "يدوي",
                    "مستخرج من قاعدة الحركات" + (result.ManualOpeningAsOf.HasValue
                        ? " — كما بتاريخ " + result.ManualOpeningAsOf.Value.ToString("yyyy-MM-dd", Inv)
                        : string.Empty),
                    ReportChipTone.Warning));
            }
            SetChips(chips);
            // Without data, validation and reconciliation are cleared so that results from an
            // earlier load are not left on screen.
            Shell.SetValidation(shown ? result.Validation : ReportValidationState.Empty);
            _reconciliation.SetReport(shown ? result.Reconciliation : null);

            _statusText.Text = BuildStatusText(query, result);
            _statusBar.ToolTip = string.IsNullOrWhiteSpace(result.StatusTooltip) ? null : result.StatusTooltip;
            // The banner tone follows the validation status even when the banner is collapsed, so
            // it is already correct the next time it appears.
            ApplyBannerTone(_statusBar, _statusGlyph, _statusText, result.Validation.Status);
            _statusBar.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

            // The opening banner always uses the warning tone, whatever the overall validation
            // status is.
            if (shown && result.ManualOpening)
            {
                _openingText.Text = "الرصيد الافتتاحي مستخرج من قاعدة الحركات مباشرة"
                    + (result.ManualOpeningAsOf.HasValue
                        ? " كما بتاريخ " + result.ManualOpeningAsOf.Value.ToString("yyyy-MM-dd", Inv)
                        : string.Empty)
                    + "، ولا ترحيل بياناته؛ أي قيود مباشرة مستقلة على حسابات الحقوق خارج سطور القيود الختامية.";
                ApplyBannerTone(_openingBar, _openingGlyph, _openingText, ReportValidationStatus.Warning);
                _openingBar.Visibility = Visibility.Visible;
            }
            else
            {
                _openingBar.Visibility = Visibility.Collapsed;
            }

            _footnote.Visibility = shown && result.HasNonControllingInterest
                ? Visibility.Visible
                : Visibility.Collapsed;

            // A cost-center id of zero or less means no branch filter, and the all-branches
            // caption is used.
            string branchName = query.CostCenterId > 0 ? query.CostCenterName : "كل الفروع";
            string year = query.FiscalYear != null ? query.FiscalYear.Name : string.Empty;
            // An empty year name still leaves both dash separators in the title.
            SetDynamicTitle(EquityChangesReportBuilder.TitleFor(result.Layout) + " — " + year + " — " + branchName);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                // The print request carries the loaded model as its payload; a missing model,
                // table or query stops printing with an exception instead of producing an empty
                // document.
                var result = request.Payload as EquityChangesModel;
                ReportQuery query = request.Query;
                if (result == null || result.Table == null || query == null)
                    throw new InvalidOperationException("بيانات البيان غير جاهزة للطباعة.");
                // The official template drops the on-screen title and status line and uses only
                // the formal period caption; other templates do the reverse.
                bool official = settings.Template == MelroliaPrintTemplate.Official;
                var builderRequest = new EquityChangesPrintRequest(
                    ReportTemplates.ToStatement(settings.Template),
                    result.Layout,
                    official ? null : EquityChangesReportBuilder.TitleFor(result.Layout),
                    official ? null : BuildStatusText(query, result),
                    official ? EquityChangesReportBuilder.BuildOfficialPeriodCaption(
                        result.FiscalStart, result.FiscalEnd, result.AsOf) : null,
                    StatementPrintRequest.CurrentCompanyName);
                return EquityChangesReportBuilder.Build(result.Table, builderRequest);
            });
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                // Output defaults to the official template. Landscape is preferred for the wide
                // detailed layout, and also when nothing has loaded yet.
                request.DefaultTemplate = MelroliaPrintTemplate.Official;
                request.PreferLandscape = LoadedResult == null || LoadedResult.IsDetailed;
            }
            return request;
        }

        private static IEnumerable<ReportColumnDefinition> DetailedGridColumns(EquityChangesModel result)
        {
            // Both dates use an invariant yyyy-MM-dd format. For example, a fiscal start of 1
            // January and an as-of date of 30 June give headers showing each date and a group
            // caption spanning the two.
            string fiscalStart = result.FiscalStart.ToString("yyyy-MM-dd", Inv);
            string asOf = result.AsOf.ToString("yyyy-MM-dd", Inv);
            string period = "السنة الحالية: " + fiscalStart + " — " + asOf;
            yield return AmountColumn(EquityChangesComparisonService.OpeningKey, "الرصيد في " + fiscalStart, null, 1.0, 116.0, "رصيد حقوق الملكية في بداية السنة المالية");
            yield return AmountColumn(EquityChangesComparisonService.OpeningPreviousKey, "رصيد أول السنة", period, 1.0, 112.0, null);
            yield return AmountColumn(EquityChangesComparisonService.Reserve1Key, "١ احتياطي نظامي ١٥٪", period, 1.0, 108.0, "نظام الشركات السعودي — م 122");
            yield return AmountColumn(EquityChangesComparisonService.Reserve1PreviousKey, "١ احتياطي نظامي ١٥٪", period, 0.9, 104.0, null);
            yield return AmountColumn(EquityChangesComparisonService.Reserve2Key, "٢ اتفاقي", period, 1.0, 108.0, null);
            yield return AmountColumn(EquityChangesComparisonService.Reserve2PreviousKey, "٢ اتفاقي", period, 1.0, 108.0, null);
            yield return AmountColumn(EquityChangesComparisonService.Reserve3Key, "٣ رأسمالي", period, 1.0, 112.0, null);
            yield return AmountColumn(EquityChangesComparisonService.Reserve3PreviousKey, "٣ رأسمالي", period, 1.05, 116.0, null);
            // When the metadata disables the non-controlling column, it is skipped here, but its
            // values still sit on the rows and still count toward the number format.
            if (result.ShowNonControllingInterests)
                yield return AmountColumn(EquityChangesComparisonService.Reserve7Key, "٧ حقوق الأقلية*", period, 1.05, 116.0, NciFootnote);
            // The closing-balance header carries the as-of date, matching the fiscal-start date in
            // the first column.
            yield return AmountColumn(EquityChangesComparisonService.TotalKey, "الرصيد في " + asOf, null, 1.0, 116.0, "رصيد حقوق الملكية في تاريخ التقرير");
        }

        private static IEnumerable<ReportColumnDefinition> SummaryGridColumns(EquityChangesModel result)
        {
            string asOf = result.AsOf.ToString("yyyy-MM-dd", Inv);
            yield return AmountColumn(EquityChangesComparisonService.OpeningKey, "رصيد أول السنة — حالي", "كما بتاريخ " + asOf, 1.0, 120.0, null);
            yield return AmountColumn(EquityChangesComparisonService.OpeningPreviousKey, "رصيد أول السنة — سابق", "كما بتاريخ " + asOf, 1.0, 120.0, null);
            yield return AmountColumn(EquityChangesComparisonService.CurrentKey, "الحركة — حالي", "كما بتاريخ " + asOf, 1.0, 120.0, null);
            yield return AmountColumn(EquityChangesComparisonService.PreviousKey, "الحركة — سابق", "كما بتاريخ " + asOf, 1.0, 120.0, null);
            yield return AmountColumn(EquityChangesComparisonService.DividendsKey, "توزيعات — حالي", "كما بتاريخ " + asOf, 1.0, 120.0, null);
            // Same rule as the detailed layout: the NCI column is dropped only when
            // ShowNonControllingInterests is false.
            if (result.ShowNonControllingInterests)
                yield return AmountColumn(EquityChangesComparisonService.NciKey, "*صافي الزيادة", "كما بتاريخ " + asOf, 1.0, 124.0, NciFootnote);
            // The total column has no group caption and a slightly larger weight and minimum width
            // than the other columns.
            yield return AmountColumn(EquityChangesComparisonService.TotalKey, "الإجمالي", null, 1.1, 128.0, null);
        }

        private static ReportColumnDefinition AmountColumn(string key, string caption, string groupCaption, double starWeight, double minWidth, string tooltip)
        {
            // Width 0 together with a star weight leaves sizing to the grid: columns share the
            // spare space in proportion to their weights but never shrink below MinWidth.
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Amount)
            {
                GroupCaption = groupCaption,
                Width = 0,
                StarWeight = starWeight,
                MinWidth = minWidth,
                Tooltip = tooltip
            };
        }

        private static string BuildStatusText(ReportQuery query, EquityChangesModel result)
        {
            // Gives, for example, "period start — as-of | cost center: name", followed by the
            // inline validation status when there is one.
            string branchName = query.CostCenterId > 0 ? "المركز: " + query.CostCenterName : "كل الفروع";
            string text = "الفترة الحسابية: " + MelroliaFormats.FormatDate(result.FiscalStart) + " — "
                + MelroliaFormats.FormatDate(result.AsOf) + "  |  " + branchName;
            if (!string.IsNullOrWhiteSpace(result.InlineStatus))
                text += "  —  " + result.InlineStatus;
            return text;
        }

        private static string StatusTooltip(DataTable table)
        {
            // Validation messages and the service's reason are joined with a new line; if there
            // are no messages, only the reason line is shown.
            string text = AccountingValidationUiHelper.GetMessages(table) ?? string.Empty;
            string reason = MetaString(table, EquityChangesComparisonService.MetaValidationReason);
            if (!string.IsNullOrWhiteSpace(reason))
                text = string.IsNullOrWhiteSpace(text)
                    ? "السبب: " + reason
                    : text + Environment.NewLine + "السبب: " + reason;
            return text;
        }

        /// <summary>
        /// Builds a collapsed banner with an auto-width glyph column and a wrapping text column.
        /// The glyph and text blocks are returned through out parameters so that ApplyBannerTone
        /// can restyle them later.
        /// </summary>
        private static Border BuildBanner(out TextBlock glyph, out TextBlock text, CornerRadius corner)
        {
            glyph = ReportGlyphs.Glyph(ReportGlyphs.Check, 13, ReportBrushes.PrimaryDark);
            glyph.VerticalAlignment = VerticalAlignment.Top;
            glyph.Margin = new Thickness(0, 3, 0, 0);

            text = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(glyph);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            return new Border
            {
                Padding = new Thickness(14, 7, 14, 7),
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = ReportBrushes.HeaderBackground,
                CornerRadius = corner,
                Visibility = Visibility.Collapsed,
                Child = row
            };
        }

        // ثلاث رتب دلالية للتحقق: خطر (يمنع التقرير الرسمي) / تحذير / سليم.
        private static void ApplyBannerTone(Border border, TextBlock glyph, TextBlock text, ReportValidationStatus status)
        {
            // Any status other than the three named ones, such as an empty state, resets the
            // banner to the neutral header style.
            switch (status)
            {
                case ReportValidationStatus.Danger:
                    border.Background = ReportBrushes.DangerSoft; glyph.Text = ReportGlyphs.Exclamation;
                    text.Foreground = ReportBrushes.Danger; glyph.Foreground = ReportBrushes.Danger;
                    break;
                case ReportValidationStatus.Warning:
                    border.Background = ReportBrushes.WarningSoft; glyph.Text = ReportGlyphs.Warning;
                    text.Foreground = ReportBrushes.Warning; glyph.Foreground = ReportBrushes.Warning;
                    break;
                case ReportValidationStatus.Ok:
                    border.Background = ReportBrushes.SuccessSoft; glyph.Text = ReportGlyphs.Success;
                    text.Foreground = ReportBrushes.Positive; glyph.Foreground = ReportBrushes.Positive;
                    break;
                default:
                    border.Background = ReportBrushes.HeaderBackground; glyph.Text = ReportGlyphs.Check;
                    text.Foreground = ReportBrushes.Navy; glyph.Foreground = ReportBrushes.PrimaryDark;
                    break;
            }
        }

        private static string TextOf(DataRow row, string column)
        {
            // A missing column gives an empty string. DBNull converts to an empty string as well,
            // so callers can call Trim without null checks.
            return row.Table.Columns.Contains(column) ? Convert.ToString(row[column], Inv) ?? string.Empty : string.Empty;
        }

        private static bool BoolOf(DataRow row, string column)
        {
            // Missing, null and DBNull values count as false. A real bool is used as is. Text
            // "true" or "false" is parsed. Anything else counts as true when its decimal value is
            // non-zero: "1" is true, "0" is false.
            if (!row.Table.Columns.Contains(column) || row[column] == null || row[column] == DBNull.Value)
                return false;
            if (row[column] is bool flag)
                return flag;
            return bool.TryParse(Convert.ToString(row[column], Inv), out bool parsed)
                ? parsed
                : ReportAmountFormat.ToDecimal(row[column]).GetValueOrDefault() != 0m;
        }

        private static decimal? AmountOf(DataRow row, string column)
        {
            // A missing column gives null rather than zero, so an absent amount stays blank
            // instead of showing 0.
            return row.Table.Columns.Contains(column) ? ReportAmountFormat.ToDecimal(row[column]) : null;
        }

        private static string MetaString(DataTable table, string key)
        {
            // Accepts a null table, so callers can pass the result of a lookup that may have
            // failed.
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
                return string.Empty;
            object value = table.ExtendedProperties[key];
            return value == null || value == DBNull.Value
                ? string.Empty
                : Convert.ToString(value, Inv) ?? string.Empty;
        }

        private static DateTime? MetaDate(DataTable table, string key)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
                return null;
            object value = table.ExtendedProperties[key];
            // The time of day is always dropped, whether the stored value is a real DateTime or
            // text parsed with the invariant culture; text that cannot be parsed gives null.
            if (value is DateTime typedDate)
                return typedDate.Date;
            return value == null || value == DBNull.Value
                   || !DateTime.TryParse(Convert.ToString(value, Inv), Inv, System.Globalization.DateTimeStyles.None, out DateTime date)
                ? (DateTime?)null
                : date.Date;
        }
    }
}
