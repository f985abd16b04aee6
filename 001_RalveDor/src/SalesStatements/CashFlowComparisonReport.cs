/*
 * Builds a comparative cash flow statement screen that sets the selected period against a previous
 * period and feeds printing and Excel output from the same loaded result. ConfigureFilters and
 * BuildContent create the filter fields and the screen layout. OnFiltersReady attaches reload
 * handlers once. LoadData asks CashFlowStatementService for a comparison table in the Official
 * layout, reconciles it, reads its extended properties and turns its rows into indented
 * StatementRow objects inside a CashFlowReportSurface. ApplyResult then fills the grid, chips,
 * three strip bars and the title from that surface. For output, CanRunOutput and
 * BuildOutputRequest hold back unpublishable results, and the print builder fetches a separate
 * print table per layout through Materialize, which caches it on the surface.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace SalesStatements
{
    /// <summary>
    /// CashFlowReportSurface is the result object that LoadData fills and that ApplyResult, HasData
    /// and the print builder read back through LoadedResult.
    /// </summary>
    internal sealed class CashFlowComparisonReport : ReportSurfaceBase<CashFlowReportSurface>
    {
        private const string ReportKeyName = "RptCashFlowComparison";
        private const string KeyMethod = "method";
        private const string KeyHideZero = "hideZero";
        private const string MethodIndirect = "indirect";
        private const string MethodDirect = "direct";
        /// <summary>
        /// Every CashFlowStatementService built here, in LoadData and in Materialize, receives this
        /// same value, so the screen and print tables are produced under the same setting.
        /// </summary>
        private const int ClosingRegHeadType = 7;
        private const string ClosingKey = "CLOSING_CASH";
        private const string RestrictedCashKey = "RESTRICTED_CASH";
        private const string OfficialAdvice =
            "راجع ربط الحسابات وتبويب التدفقات، ثم أعد توليد التقرير الرسمي بعد أن يصبح فرق التحقق النقدي صفراً. لا يتم اعتماد بند فرق مطابقة داخل القائمة.";

        /// <summary>
        /// Used for every parse and format of extended-property values and column dates, so results
        /// do not change with the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>رؤوس الأقسام الثلاثة في الطريقتين (تشغيل، استثمار، تمويل).</summary>
        private static readonly HashSet<string> SectionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.dlL(),
            UiStrings.dMc(),
            UiStrings.dMN()
        };

        /// <summary>
        /// Subtotal codes that, inside a section, become a level-1 Net row and leave the section
        /// open. Both codes are also in NetKeys, so outside a section they still render as Net but
        /// close the section.
        /// </summary>
        private static readonly HashSet<string> InnerSubtotalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.DHG(),
            UiStrings.DHg()
        };

        /// <summary>
        /// Subtotal codes not handled by the inner-section case or the grand-total code become Net
        /// rows when listed here and Diagnostic rows otherwise.
        /// </summary>
        private static readonly HashSet<string> NetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.DHG(),
            UiStrings.DHg(),
            UiStrings.DHH()
        };

        /// <summary>
        /// Rows with these codes are kept even when hide-zero is on and both the current and
        /// previous amounts are zero.
        /// </summary>
        private static readonly HashSet<string> CashTailKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.EE(),
            UiStrings.Crl(),
            UiStrings.dlj(),
            UiStrings.dlK()
        };

        /// <summary>
        /// The grid and strip fields are created in BuildContent, and ApplyResult uses them without
        /// null checks, so BuildContent must have run first.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// Each of the three strip bars is a Border with a glyph and a message TextBlock built by
        /// NewStripBar and recoloured by ApplyStripState.
        /// </summary>
        private Border _readinessBar;
        private TextBlock _readinessGlyph;
        private TextBlock _readinessText;
        private Border _statusBar;
        private TextBlock _statusGlyph;
        private TextBlock _statusText;
        private Border _unmappedBar;
        private TextBlock _unmappedGlyph;
        private TextBlock _unmappedText;
        /// <summary>
        /// Created in ConfigureFilters; RefreshPreviousYearDisplay writes into it and returns early
        /// while it is still null.
        /// </summary>
        private TextBlock _previousYearText;
        private ReportFilterField _previousYearField;
        private ReconciliationStrip _reconciliation;
        /// <summary>
        /// Guards against attaching the change handlers twice if OnFiltersReady runs again, which
        /// would fire a reload once per extra subscription.
        /// </summary>
        private bool _reloadWired;

        public CashFlowComparisonReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, UiStrings.ahc(), UiStrings.ahD())
        {
        }

        protected override string NoDataTitle => UiStrings.iYA();

        protected override string NoDataHint => UiStrings.iyT();

        protected override string LoadFailedMessage => UiStrings.iyt();

        protected override ReportOfficialGate OfficialGate => ReportOfficialGate.BlockOnDanger;

        protected override bool ShowFinancialTemplateButton => true;
        /// <summary>
        /// Before anything is loaded the base report title is used; afterwards the caption names
        /// the method of the loaded result.
        /// </summary>
        protected override string OutputTitle => LoadedResult == null ? ReportTitle : MethodCaption(LoadedResult.Method);

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiStrings.DHk());
            _previousYearText = new TextBlock
            {
                Foreground = ReportBrushes.TextSoft,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The previous-year chip only shows text and takes no input; its text and tooltip come
            // from RefreshPreviousYearDisplay and its hint from ApplyResult.
            Border previousYearChip = new Border
            {
                Height = 38d,
                CornerRadius = new CornerRadius(9d),
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1d),
                Background = ReportBrushes.HeaderBackground,
                Padding = new Thickness(10d, 0d, 10d, 0d),
                Child = _previousYearText
            };
            _previousYearField = bar.AddCustomField(UiStrings.DHc(), previousYearChip, 1d, 170d);
            // The method choice defaults to UiStrings.DKX(), the same fallback LoadData uses, so
            // an untouched choice means the Direct method in both places. The hide-zero toggle
            // likewise defaults to true here and in LoadData.
            bar.UseDateRange(ReportDateMode.Range, UiStrings.buU())
               .AddChoice(
                   UiStrings.iVx(),
                   UiStrings.enP(),
                   new[]
                   {
                       ReportOptions.Item(UiStrings.DKY(), UiStrings.Dgz()),
                       ReportOptions.Item(UiStrings.DKX(), UiStrings.DgZ())
                   },
                   UiStrings.DKX(),
                   UiStrings.iyU(),
                   true)
               .UseCostCenter(UiStrings.Bgn())
               .AddToggle(UiStrings.iYD(), UiStrings.dch(), true,
                   UiStrings.iyu());
            // Lets the cost-center filter include child cost centers.
            bar.CostCenter.AllowIncludeChildren = true;
            // Keeps the previous-year chip in step with the fiscal-year picker before any reload
            // happens.
            bar.FiscalYearChanged += RefreshPreviousYearDisplay;
        }

        protected override UIElement BuildContent()
        {
            // The five rows hold, from top to bottom, the readiness, status and unmapped-accounts
            // strips, the statement grid taking the remaining height, and the reconciliation
            // strip.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Only the top strip rounds its top corners, because it forms the upper edge of the
            // card; all strips start collapsed and ApplyResult reveals them.
            _readinessBar = NewStripBar(out _readinessGlyph, out _readinessText,
                new CornerRadius(11d, 11d, 0d, 0d));
            root.Children.Add(_readinessBar);

            _statusBar = NewStripBar(out _statusGlyph, out _statusText, new CornerRadius(0d));
            Grid.SetRow(_statusBar, 1);
            root.Children.Add(_statusBar);

            // The unmapped-accounts strip stays on one line with an ellipsis; ApplyResult puts the
            // full list in its tooltip.
            _unmappedBar = NewStripBar(out _unmappedGlyph, out _unmappedText, new CornerRadius(0d));
            _unmappedText.FontWeight = FontWeights.Normal;
            _unmappedText.TextWrapping = TextWrapping.NoWrap;
            _unmappedText.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetRow(_unmappedBar, 2);
            root.Children.Add(_unmappedBar);

            // Sorting is off because the row order carries the statement structure: sections,
            // sub-headers, subtotals and their indents depend on it.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                ShowDrillColumn = false,
                CodeHeader = UiStrings.DAs(),
                CaptionHeader = UiStrings.wd(),
                CodeWidth = 176d,
                CaptionMinWidth = 260d
            };
            Grid.SetRow(_grid, 3);
            root.Children.Add(_grid);
            // Registers this grid with the base class as its primary grid.
            PrimaryGrid = _grid;

            _reconciliation = new ReconciliationStrip();
            Grid.SetRow(_reconciliation, 4);
            root.Children.Add(_reconciliation);
            return root;
        }

        protected override void OnFiltersReady()
        {
            // The chip is refreshed every time filters become ready, while the handler wiring
            // below happens only on the first call.
            RefreshPreviousYearDisplay();
            if (_reloadWired)
            {
                return;
            }
            _reloadWired = true;

            // Controls are looked up by the same caption keys used in ConfigureFilters; each
            // lookup is null-checked so a missing control is simply not wired.
            ReportSegmentedChoice method = Filters.ChoiceControl(UiStrings.iVx());
            if (method != null)
            {
                method.Changed += ReloadIfLoaded;
            }
            CheckBox hideZero = Filters.ToggleBox(UiStrings.iYD());
            if (hideZero != null)
            {
                hideZero.Checked += OnHideZeroChanged;
                hideZero.Unchecked += OnHideZeroChanged;
            }
            if (Filters.CostCenter != null)
            {
                Filters.CostCenter.Changed += ReloadIfLoaded;
            }
        }

        protected override CashFlowReportSurface LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // A missing choice defaults to the option that maps to Direct. Only the other option
            // selects Indirect.
            CashFlowStatementService.CashFlowMethod method =
                string.Equals(query.Choice(UiStrings.iVx(), UiStrings.DKX()),
                    UiStrings.DKY(), StringComparison.OrdinalIgnoreCase)
                    ? CashFlowStatementService.CashFlowMethod.Indirect
                    : CashFlowStatementService.CashFlowMethod.Direct;
            // Defaults to true, matching the toggle's initial state in ConfigureFilters.
            bool hideZero = query.Toggle(UiStrings.iYD(), true);

            CashFlowReportSurface result = new CashFlowReportSurface { Method = method, HideZero = hideZero };
            DataTable table;
            List<decimal> amounts;
            bool inSection;
            bool underSubHeader;
            ReportValidationState validationState;
            // All database work happens inside this using block; the row processing below runs
            // after the connection is disposed and only touches the returned DataTable.
            using (DatabaseAccess db = new DatabaseAccess())
            {
                CashFlowStatementService service = new CashFlowStatementService(db, ClosingRegHeadType);
                // May be null when no earlier fiscal year exists; it is passed straight to the
                // comparison query.
                int? previousYearId = service.ResolvePreviousFiscalYearId(query.FiscalYearId);
                // Cancellation is checked between database round trips so a superseded load stops
                // before the next query.
                cancellationToken.ThrowIfCancellationRequested();
                // The screen always loads the Official layout; print builds its own table per
                // template in Materialize.
                table = service.GetCashFlowStatementComparison(
                    query.FiscalYearId, previousYearId,
                    query.DateFrom, query.DateTo, method,
                    query.CostCenterId, false,
                    CashFlowStatementService.CashFlowLayoutMode.Official);
                cancellationToken.ThrowIfCancellationRequested();
                // Reconciliation runs only for a non-null table, so Reconciliation stays null when
                // no table came back.
                if (table != null)
                {
                    result.Reconciliation = new FinancialStatementsCrossCheckService(db).ReconcileStatement(
                        FinancialStatementKind.CashFlow, table,
                        new ReconciliationScope
                        {
                            FiscalYearId = query.FiscalYearId,
                            AsOf = query.DateTo,
                            CostCenterId = query.CostCenterId,
                            CashFlowFrom = query.DateFrom,
                            CashFlowIndirect = method == CashFlowStatementService.CashFlowMethod.Indirect
                        }, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                // These fiscal bounds are later used by the print builder for the official period
                // caption; the service is queried only when the query carries no fiscal-year
                // object.
                if (query.FiscalYear != null)
                {
                    result.FiscalStart = query.FiscalYear.Start;
                    result.FiscalEnd = query.FiscalYear.End;
                }
                else
                {
                    result.FiscalStart = service.GetFiscalYearStartDate(query.FiscalYearId);
                    result.FiscalEnd = service.GetFiscalYearEndDate(query.FiscalYearId);
                }
            }
            result.Table = table;
            // A null table returns a surface with no rows and no closing row, which HasData
            // reports as empty.
            if (table == null)
            {
                return result;
            }

            // Must run before the UnmappedAccounts check further down, which reads what this
            // method sets.
            ApplyValidationState(table, result);
            result.Comparison = ResolveComparison(table);

            // Collects every non-header value (current, previous, variance) so ReportAmountFormat
            // can choose one format for the whole grid.
            amounts = new List<decimal>();
            inSection = false;
            underSubHeader = false;
            // Each row's kind and indent depend on state carried over from earlier rows, so table
            // order matters. Any of the three section headers sets inSection. A non-section
            // header inside a section sets underSubHeader, which pushes the items after it to
            // level 2. The next subtotal or section header clears it.
            foreach (DataRow row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The code comes from the preferred column; the fallback column is consulted only
                // when the preferred column does not exist.
                string code = StringValue(row, UiStrings.bpU(), UiStrings.bpu());
                string rawType = StringValue(row, UiStrings.DFk()).Trim().ToUpperInvariant();
                bool isHeaderLine = rawType == UiStrings.Dff();
                // A header line is never treated as a subtotal, even if its subtotal flag is set.
                bool isSubtotal = !isHeaderLine && (BoolValue(row, UiStrings.DGn())
                                                    || rawType == UiStrings.CUc());
                decimal previousAmount;
                decimal amount;
                decimal variance;
                int levelHint;
                StatementRow statementRow;
                // The current amount comes from the first column when the table has it and from
                // the second otherwise; a missing or unreadable value becomes 0.
                decimal? value = HasColumn(row, UiStrings.bpV())
                    ? DecimalValue(row, UiStrings.bpV())
                    : DecimalValue(row, UiStrings.Yh());
                amount = value.GetValueOrDefault();
                value = DecimalValue(row, UiStrings.DGm());
                previousAmount = value.GetValueOrDefault();
                value = DecimalValue(row, UiStrings.DGk());
                // When the variance column is absent or null, the variance is computed, for
                // example 1200 current minus 900 previous gives 300.
                variance = value.HasValue ? value.GetValueOrDefault() : amount - previousAmount;

                // Only detail rows are hidden, and only when both amounts are zero; the variance
                // is not checked. A skipped row does not change inSection or underSubHeader.
                if (hideZero && !isHeaderLine && !isSubtotal && amount == 0m && previousAmount == 0m
                    && !CashTailKeys.Contains(code))
                {
                    continue;
                }

                StatementRowKind kind;
                if (isHeaderLine)
                {
                    // A section header starts a new section and clears any sub-header indent left
                    // from the previous section.
                    if (SectionKeys.Contains(code))
                    {
                        kind = StatementRowKind.Section;
                        levelHint = 0;
                        inSection = true;
                        underSubHeader = false;
                    }
                    else
                    {
                        // A header inside a section sits at level 1 and pushes the following items
                        // to level 2; outside a section it sits at level 0 and leaves items at
                        // level 0.
                        kind = StatementRowKind.Header;
                        levelHint = inSection ? 1 : 0;
                        underSubHeader = inSection;
                    }
                }
                else if (isSubtotal)
                {
                    // An inner subtotal closes only the sub-header group, so the items after it
                    // return to level 1 within the same section.
                    if (InnerSubtotalKeys.Contains(code) && inSection)
                    {
                        kind = StatementRowKind.Net;
                        levelHint = 1;
                        underSubHeader = false;
                    }
                    else
                    {
                        // Every other subtotal closes the section. Example: an inner-subtotal code
                        // met outside a section is not matched above and becomes a level-0 Net row
                        // because it is also in NetKeys.
                        kind = string.Equals(code, UiStrings.CrM(),
                                   StringComparison.OrdinalIgnoreCase)
                            ? StatementRowKind.Grand
                            : (NetKeys.Contains(code) ? StatementRowKind.Net : StatementRowKind.Diagnostic);
                        levelHint = 0;
                        inSection = false;
                        underSubHeader = false;
                    }
                }
                else
                {
                    kind = StatementRowKind.Item;
                    levelHint = underSubHeader ? 2 : (inSection ? 1 : 0);
                }
                // The caption follows the same preferred/fallback column rule as the code, and Tag
                // keeps the source DataRow on the statement row.
                statementRow = new StatementRow(kind, StringValue(row,
                        UiStrings.DfI(), UiStrings.DgJ()),
                    levelHint)
                {
                    Key = code,
                    Code = StringValue(row, UiStrings.DGF()).Trim(),
                    Tag = row
                };
                if (isHeaderLine)
                {
                    // Headers carry nulls in all four value columns so their cells stay blank, and
                    // they add nothing to the amounts list.
                    statementRow.Set(UiStrings.ecP(), null)
                        .Set(UiStrings.ecp(), null)
                        .Set(UiStrings.aAK(), null)
                        .Set(UiStrings.DGL(), null);
                }
                else
                {
                    // These four keys must match the column keys created in BuildColumns, or the
                    // values will not appear under any column.
                    statementRow.Set(UiStrings.ecP(), amount)
                        .Set(UiStrings.ecp(), previousAmount)
                        .Set(UiStrings.aAK(), variance)
                        .Set(UiStrings.DGL(), ReportMath.ChangePercent(amount, previousAmount));
                    amounts.Add(amount);
                    amounts.Add(previousAmount);
                    amounts.Add(variance);
                }
                // Only the first Grand row becomes the closing footer; any later Grand row stays
                // in the body. A row with the restricted-memo code replaces any earlier one.
                if (kind == StatementRowKind.Grand && result.Closing == null)
                {
                    result.Closing = statementRow;
                }
                else if (string.Equals(code, UiStrings.DHF(), StringComparison.OrdinalIgnoreCase))
                {
                    result.RestrictedMemo = statementRow;
                }
                else
                {
                    result.Rows.Add(statementRow);
                }
            }

            // Runs after the loop so the format covers every value that was collected.
            result.Format = ReportAmountFormat.ForValues(amounts, null);
            result.InlineStatus = AccountingValidationUiHelper.BuildInlineStatus(table) ?? string.Empty;
            result.StatusTooltip = ResolveStatusTooltip(table);
            validationState = ReportValidationState.FromDataTable(table);
            // When unmapped accounts exist, an Info message is appended, and a None status is
            // raised to Info while a more severe status is kept.
            if (!string.IsNullOrWhiteSpace(result.UnmappedAccounts))
            {
                List<ReportValidationMessage> messages = new List<ReportValidationMessage>(validationState.Messages);
                messages.Add(new ReportValidationMessage(
                    ReportValidationStatus.Info,
                    UiStrings.dkN(),
                    UiStrings.iyV() + result.UnmappedAccounts.Trim()));
                ReportValidationStatus baseStatus = validationState.Status == ReportValidationStatus.None
                    ? ReportValidationStatus.Info
                    : validationState.Status;
                validationState = new ReportValidationState(baseStatus, messages, validationState.SourceCaption);
            }
            result.Validation = validationState;
            return result;
        }

        protected override bool HasData(CashFlowReportSurface result)
        {
            // A result holding only the closing row still counts as having data.
            return result != null && (result.Rows.Count > 0 || result.Closing != null);
        }

        protected override void ApplyResult(ReportQuery query, CashFlowReportSurface result)
        {
            ReportComparisonResolution comparison = result.Comparison;
            // If the table gave a previous year id but no name, the name is filled from the
            // filter's fiscal-year list; this changes the stored comparison object, which later
            // labels columns and print captions.
            if (comparison.PreviousFiscalYearId.HasValue && string.IsNullOrWhiteSpace(comparison.PreviousFiscalYearName))
            {
                int previousId = comparison.PreviousFiscalYearId.Value;
                ReportFiscalYear previous = Filters.FiscalYears.FirstOrDefault(item => item.Id == previousId);
                if (previous != null) comparison.PreviousFiscalYearName = previous.Name;
            }
            // The amount format is set before columns and rows so the first render already uses
            // it.
            _grid.AmountFormat = result.Format;
            IEnumerable<ReportColumnDefinition> columns = BuildColumns(query, result);
            _grid.SetColumns(columns);
            // The footers are the closing row followed by the restricted memo; null is passed when
            // there are none.
            List<StatementRow> footers = new List<StatementRow>();
            if (result.Closing != null)
            {
                footers.Add(result.Closing);
            }
            if (result.RestrictedMemo != null)
            {
                footers.Add(result.RestrictedMemo);
            }
            _grid.SetRows(result.Rows, footers.Count > 0 ? footers.ToArray() : null);
            _grid.ExpandAll();

            bool hasData = HasData(result);

            // The chips are the query's own chips, then one readiness chip (danger or success),
            // then the reconciliation chips read from the table's extended properties.
            List<ReportChip> chips = new List<ReportChip>(query.BuildChips(comparison, false));
            chips.Add(result.ShowsNotReady
                ? new ReportChip(UiStrings.elZ(), UiStrings.iyv(),
                    UiStrings.iyw(), ReportChipTone.Danger,
                    string.IsNullOrWhiteSpace(result.OfficialBlockReason) ? null : result.OfficialBlockReason)
                : new ReportChip(UiStrings.egP(), UiStrings.iyv(),
                    UiStrings.iyW(), ReportChipTone.Success, null));
            AppendReconciliationChips(chips, result);
            SetChips(chips);

            // Validation and reconciliation are shown only when there is data, so an empty result
            // clears them.
            Shell.SetValidation(hasData ? result.Validation : ReportValidationState.Empty);
            _reconciliation.SetReport(hasData ? result.Reconciliation : null);

            // Year hint tone: a comparison error gives Warning, no comparison gives Neutral, a
            // manual comparison gives Warning, and an automatic one gives Info.
            ReportChipTone yearTone = !string.IsNullOrWhiteSpace(comparison.Error)
                ? ReportChipTone.Warning
                : !comparison.HasComparison ? ReportChipTone.Neutral : comparison.UseManual ? ReportChipTone.Warning : ReportChipTone.Info;
            _previousYearField.SetHint(UiStrings.iyX() + comparison.ShortText, yearTone,
                comparison.SourceCaption);

            if (result.ShowsNotReady)
            {
                // The unclassified amount is shown as an absolute value and the cash variance with
                // its sign.
                _readinessText.Text = UiStrings.dDj() +
                                      MelroliaMoneyPrint.FormatBase(Math.Abs(result.UnclassifiedAmount)) +
                                      UiStrings.dDK() +
                                      MelroliaMoneyPrint.FormatBase(result.CashVariance);
                ApplyStripState(_readinessBar, _readinessGlyph, _readinessText,
                    ReportValidationStatus.Danger);
                // The tooltip always ends with the advice text, placed after the block reason when
                // there is one.
                _readinessBar.ToolTip = string.IsNullOrWhiteSpace(result.OfficialBlockReason)
                    ? UiStrings.dDE()
                    : result.OfficialBlockReason + Environment.NewLine + Environment.NewLine +
                      UiStrings.dDE();
            }
            else
            {
                _readinessText.Text = UiStrings.dDk();
                ApplyStripState(_readinessBar, _readinessGlyph, _readinessText,
                    ReportValidationStatus.Ok);
                _readinessBar.ToolTip = null;
            }
            _readinessBar.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            _statusText.Text = DescribeScope(query, result);
            _statusBar.ToolTip = string.IsNullOrWhiteSpace(result.StatusTooltip) ? null : result.StatusTooltip;
            // Info is shown as None so that the unmapped-accounts Info message raised in LoadData
            // does not tint the status strip; warnings and dangers still colour it.
            ApplyStripState(_statusBar, _statusGlyph, _statusText,
                result.Validation.Status == ReportValidationStatus.Info ? ReportValidationStatus.None : result.Validation.Status);
            _statusBar.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;

            // The unmapped strip shows the trimmed list on one line and repeats it in full in the
            // tooltip.
            if (hasData && !string.IsNullOrWhiteSpace(result.UnmappedAccounts))
            {
                _unmappedText.Text = UiStrings.iyV() + result.UnmappedAccounts.Trim();
                _unmappedBar.ToolTip = result.UnmappedAccounts.Trim();
                ApplyStripState(_unmappedBar, _unmappedGlyph, _unmappedText,
                    ReportValidationStatus.Warning);
                _unmappedBar.Visibility = Visibility.Visible;
            }
            else
            {
                _unmappedBar.Visibility = Visibility.Collapsed;
            }

            // The title joins method, fiscal year name and cost center, using a default label when
            // no cost center is selected.
            string center = query.CostCenterId > 0 ? query.CostCenterName : UiStrings.FdY();
            string year = query.FiscalYear != null ? query.FiscalYear.Name : string.Empty;
            SetDynamicTitle(MethodCaption(result.Method) + UiStrings.PayTypeSeparator() + year + UiStrings.PayTypeSeparator() + center);
        }

        #region مطابقة تبويبي الحسابات

        /// <summary>
        /// Reads summary values from the table's extended properties and adds a chip only for
        /// values that need attention; missing, null or unparseable values add nothing.
        /// </summary>
        private static void AppendReconciliationChips(List<ReportChip> chips, CashFlowReportSurface result)
        {
            DataTable table = result == null ? null : result.Table;
            if (table == null)
            {
                return;
            }

            // The closing-variance chip appears only when the absolute variance exceeds the base
            // reconciliation tolerance, so rounding-level differences are ignored.
            decimal? closingVariance = DataTableValue(table, UiStrings.dKn());
            if (closingVariance.HasValue && Math.Abs(closingVariance.Value) > ReconciliationTolerance.Base)
            {
                chips.Add(new ReportChip(UiStrings.elZ(), UiStrings.iyx(),
                    result.Format.Format(closingVariance.Value),
                    ReportChipTone.Danger, UiStrings.iyY()));
            }

            decimal? restrictedAmount = DataTableValue(table, UiStrings.dKo());
            if (restrictedAmount.HasValue && restrictedAmount.Value != 0m)
            {
                chips.Add(new ReportChip(UiStrings.elz(), UiStrings.iyy(),
                    result.Format.Format(restrictedAmount.Value),
                    ReportChipTone.Info, UiStrings.iyZ()));
            }

            decimal? abnormalSettlement = DataTableValue(table, UiStrings.dKP());
            if (abnormalSettlement.HasValue && abnormalSettlement.Value != 0m)
            {
                chips.Add(new ReportChip(UiStrings.elz(), UiStrings.iyz(),
                    result.Format.Format(abnormalSettlement.Value),
                    ReportChipTone.Warning, UiStrings.iZA()));
            }

            // The last two values are counts, formatted with a fixed format string rather than the
            // amount format, and only positive counts produce a chip.
            decimal? unregisteredVat = DataTableValue(table, UiStrings.dKQ());
            if (unregisteredVat.HasValue && unregisteredVat.Value > 0m)
            {
                chips.Add(new ReportChip(UiStrings.elz(), UiStrings.iZa(),
                    unregisteredVat.Value.ToString(UiStrings.RP(), Inv) + UiStrings.iZB(), ReportChipTone.Info, null));
            }

            decimal? possibleDuplicates = DataTableValue(table, UiStrings.dKq());
            if (possibleDuplicates.HasValue && possibleDuplicates.Value > 0m)
            {
                chips.Add(new ReportChip(UiStrings.uJ(), UiStrings.iZa(),
                    possibleDuplicates.Value.ToString(UiStrings.RP(), Inv) + UiStrings.iZb(), ReportChipTone.Warning,
                    UiStrings.iZC()));
            }
        }

        /// <summary>
        /// Returns null for a missing property, a null or DBNull value, or text that does not
        /// parse; NumberStyles.Number accepts thousands separators and a sign, so "-1,234.50" gives
        /// -1234.50.
        /// </summary>
        private static decimal? DataTableValue(DataTable table, string name)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(name))
            {
                return null;
            }
            object value = table.ExtendedProperties[name];
            if (value == null || value is DBNull)
            {
                return null;
            }
            decimal parsed;
            return decimal.TryParse(Convert.ToString(value, Inv), NumberStyles.Number, Inv, out parsed) ? parsed : (decimal?)null;
        }

        #endregion

        /// <summary>
        /// Only Excel export is checked here; it is refused when the loaded result cannot be
        /// published officially, with a warning combining the block reason and the advice text.
        /// With no loaded result it is allowed.
        /// </summary>
        protected override bool CanRunOutput(ReportOutputAction action, out string message)
        {
            message = null;
            if (action != ReportOutputAction.Excel)
            {
                return true;
            }
            CashFlowReportSurface resolved = LoadedResult;
            if (resolved == null || resolved.CanPublishOfficial)
            {
                return true;
            }

            ReportMessages.Warning(Owner, OfficialBlockMessage(resolved) + Environment.NewLine + Environment.NewLine +
                                          UiStrings.dDE(),
                UiStrings.dDe());
            return false;
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // A null base request stops output; otherwise the request defaults to the official
            // template in landscape.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request == null)
            {
                return null;
            }
            request.DefaultTemplate = MelroliaPrintTemplate.Official;
            request.PreferLandscape = true;
            CashFlowReportSurface resolved = LoadedResult;
            // For printing and other non-Excel output of an unpublishable result, the request
            // carries validation led by a danger message instead of being refused.
            if (action != ReportOutputAction.Excel && resolved != null && !resolved.CanPublishOfficial)
            {
                Output.OfficialGate = ReportOfficialGate.BlockOnDanger;
                request.Validation = OfficialAdvicedValidation(resolved, Shell.Validation);
            }
            else
            {
                Output.OfficialGate = ReportOfficialGate.BlockOnDanger;
            }
            return request;
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                // The payload must be the loaded surface and the query must be present; anything
                // else throws before any table is built.
                CashFlowReportSurface result = request.Payload as CashFlowReportSurface;
                ReportQuery query = request.Query;
                if (result == null || query == null)
                {
                    throw new InvalidOperationException(MessageTexts.aMU());
                }
                // The official template uses the Official layout and a period caption and leaves
                // out the method title and scope line; the studio template does the reverse.
                bool official = settings.Template == MelroliaPrintTemplate.Official;
                DataTable printTable = Materialize(result, query,
                    official ? CashFlowStatementService.CashFlowLayoutMode.Official : CashFlowStatementService.CashFlowLayoutMode.Studio);
                CashFlowPrintRequest statementRequest =
                    new CashFlowPrintRequest(ReportTemplates.ToStatement(settings.Template), result.Method,
                        official ? null : MethodCaption(result.Method),
                        official ? null : DescribeScope(query, result),
                        official
                            ? CashFlowStatementReportBuilder.BuildOfficialPeriodCaption(result.FiscalStart, result.FiscalEnd, query.DateFrom, query.DateTo, result.Method)
                            : null,
                        StatementPrintRequest.CurrentCompanyName) { HideZeroRows = result.HideZero }
                    .WithComparison(result.Comparison != null && result.Comparison.HasComparison ? result.Table : null,
                        result.Comparison == null || string.IsNullOrWhiteSpace(result.Comparison.PreviousFiscalYearName)
                            ? UiStrings.DHc()
                            : result.Comparison.PreviousFiscalYearName);
                return CashFlowStatementReportBuilder.Build(printTable, statementRequest);
            }, null);
        }

        #region الأعمدة والعناوين

        private static IEnumerable<ReportColumnDefinition> BuildColumns(ReportQuery query, CashFlowReportSurface result)
        {
            // The group caption shared by all four columns depends on whether there is a
            // comparison, whether it is manual, and whether the previous year has a name.
            ReportComparisonResolution comparison = result.Comparison;
            string comparisonCaption = !comparison.HasComparison
                ? UiStrings.iZc()
                : comparison.UseManual
                    ? UiStrings.iTz()
                    : string.IsNullOrWhiteSpace(comparison.PreviousFiscalYearName)
                        ? UiStrings.iTZ()
                        : UiStrings.iYu() + comparison.PreviousFiscalYearName;
            string period = UiStrings.iZD() +
                query.DateFrom.ToString(UiStrings.gv(), Inv) + UiStrings.PayTypeSeparator() +
                query.DateTo.ToString(UiStrings.gv(), Inv);
            string prior;
            // A manual comparison shows only its as-of date, and an automatic one shows the
            // from–to range; if either date is missing the prior column gets a generic caption.
            if (comparison.PreviousFrom.HasValue && comparison.PreviousAsOf.HasValue)
            {
                prior = comparison.UseManual
                    ? UiStrings.iZE() +
                        comparison.PreviousAsOf.Value.ToString(UiStrings.gv(), Inv)
                    : UiStrings.iZd() +
                        comparison.PreviousFrom.Value.ToString(UiStrings.gv(), Inv) + UiStrings.PayTypeSeparator() +
                        comparison.PreviousAsOf.Value.ToString(UiStrings.gv(), Inv);
            }
            else
            {
                prior = UiStrings.iZe();
            }

            ReportColumnDefinition currentColumn = ReportColumnDefinition.Amount(
                UiStrings.ecP(), period, comparisonCaption, 158d);
            ReportColumnDefinition priorColumn = ReportColumnDefinition.Amount(
                UiStrings.ecp(), prior, comparisonCaption, 158d);
            priorColumn.Tooltip = string.IsNullOrWhiteSpace(comparison.SourceCaption) ? null : comparison.SourceCaption;
            ReportColumnDefinition varianceColumn = ReportColumnDefinition.Amount(UiStrings.aAK(),
                UiStrings.cLY(), comparisonCaption, 142d);
            ReportColumnDefinition changeColumn = ReportColumnDefinition.Percent(UiStrings.DGL(),
                UiStrings.DeF(), comparisonCaption, 108d);
            changeColumn.Tooltip = UiStrings.iZF();
            // The keys here must stay the same as the Set keys used in LoadData.
            return new[] { currentColumn, priorColumn, varianceColumn, changeColumn };
        }

        private static string MethodCaption(CashFlowStatementService.CashFlowMethod method)
        {
            return UiStrings.iZf() + MethodSuffix(method);
        }

        private static string MethodSuffix(CashFlowStatementService.CashFlowMethod method)
        {
            // These two captions are the same ones used as the method choice labels in
            // ConfigureFilters, so titles match the selected option.
            return method == CashFlowStatementService.CashFlowMethod.Indirect
                ? UiStrings.Dgz()
                : UiStrings.DgZ();
        }

        /// <summary>
        /// Dates here use MelroliaFormats, unlike the column headers, which use an invariant format
        /// string; the inline status is appended only when it is not blank.
        /// </summary>
        private static string DescribeScope(ReportQuery query, CashFlowReportSurface result)
        {
            string year = query.FiscalYear != null ? query.FiscalYear.Name : string.Empty;
            string center = query.CostCenterId > 0 && !string.IsNullOrWhiteSpace(query.CostCenterName)
                ? query.CostCenterName
                : UiStrings.cIl();
            string scope = UiStrings.bJe() + year + UiStrings.cZE() +
                           MelroliaFormats.FormatDate(query.DateFrom) + UiStrings.PayTypeSeparator() +
                           MelroliaFormats.FormatDate(query.DateTo) + UiStrings.Daj() + center +
                           UiStrings.dDI() + MethodSuffix(result.Method);
            return string.IsNullOrWhiteSpace(result.InlineStatus)
                ? scope
                : scope + UiStrings.LB() + result.InlineStatus;
        }

        /// <summary>
        /// An explicit block reason from the table wins; otherwise a message is built from the
        /// absolute unclassified amount and the signed cash variance.
        /// </summary>
        private static string OfficialBlockMessage(CashFlowReportSurface result)
        {
            if (!string.IsNullOrWhiteSpace(result.OfficialBlockReason))
            {
                return result.OfficialBlockReason;
            }
            return UiStrings.dDD() + MelroliaMoneyPrint.FormatBase(Math.Abs(result.UnclassifiedAmount)) +
                   UiStrings.dDd() + MelroliaMoneyPrint.FormatBase(result.CashVariance) + UiStrings.El();
        }

        /// <summary>
        /// Puts the official-block danger message first, then the existing messages from the shell
        /// validation, the result validation or an empty state, in that order; the status is forced
        /// to Danger.
        /// </summary>
        private static ReportValidationState OfficialAdvicedValidation(CashFlowReportSurface result, ReportValidationState fallback)
        {
            List<ReportValidationMessage> messages = new List<ReportValidationMessage>
            {
                new ReportValidationMessage(ReportValidationStatus.Danger, UiStrings.iZG(), OfficialBlockMessage(result))
            };
            ReportValidationState state = fallback ?? result.Validation ?? ReportValidationState.Empty;
            messages.AddRange(state.Messages);
            return new ReportValidationState(ReportValidationStatus.Danger, messages, state.SourceCaption);
        }

        #endregion

        #region مادة الطباعة

        /// <summary>
        /// Print tables are cached per layout on the result object, so repeated prints of one load
        /// query the database only once per layout, and a new load starts with an empty cache.
        /// </summary>
        private static DataTable Materialize(CashFlowReportSurface result, ReportQuery query,
            CashFlowStatementService.CashFlowLayoutMode layout)
        {
            DataTable cached = result.GetPrintSource(layout);
            if (cached != null)
            {
                return cached;
            }

            // The wait cursor is restored in finally, so an exception from the query does not
            // leave the cursor stuck.
            Cursor previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                bool comparative = result.Comparison != null && result.Comparison.HasComparison;
                DataTable generated;
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    CashFlowStatementService service = new CashFlowStatementService(db, ClosingRegHeadType);
                    // Rows are filtered for zeros at the source only when there is no comparison;
                    // for comparative output HideZero travels on the print request through
                    // HideZeroRows.
                    generated = service.GetCashFlowStatement(query.FiscalYearId, query.DateFrom, query.DateTo,
                        result.Method, query.CostCenterId, !comparative && result.HideZero, layout);
                }
                result.SetPrintSource(layout, generated);
                return generated;
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
            }
        }

        #endregion

        #region السنة السابقة

        /// <summary>
        /// Shows a local preview of the previous year before any load: the fiscal year with the
        /// latest end date strictly before the selected year's start. If one year ends before
        /// another, the later of the two is chosen.
        /// </summary>
        private void RefreshPreviousYearDisplay()
        {
            if (_previousYearText == null)
            {
                return;
            }
            ReportFiscalYear current = Filters.FiscalYearPicker != null ? Filters.FiscalYearPicker.SelectedYear : null;
            ReportFiscalYear previous = current == null ? null
                : Filters.FiscalYears.Where(item => item.End < current.Start).OrderByDescending(item => item.End).FirstOrDefault();
            _previousYearText.Text = previous != null
                ? previous.Name + UiStrings.iZg()
                : UiStrings.dDh();
            _previousYearText.ToolTip = previous != null
                ? previous.RangeText + UiStrings.iZh()
                : UiStrings.iZH();
            if (_previousYearField != null)
            {
                // Clears any hint left from an earlier load; ApplyResult sets a new one from the
                // loaded comparison.
                _previousYearField.SetHint(null, ReportChipTone.Neutral, null);
            }
        }

        #endregion

        #region حالة النتيجة ورسائلها

        private static void ApplyValidationState(DataTable table, CashFlowReportSurface result)
        {
            // A missing publish flag counts as publishable, while the unclassified and variance
            // flags default to false and the amounts to 0.
            result.CanPublishOfficial = PropertyBool(table, UiStrings.dDB(), true);
            result.HasUnclassified = PropertyBool(table, UiStrings.dDi(), false);
            result.HasVariance = PropertyBool(table, UiStrings.dDJ(), false);
            result.UnclassifiedAmount = PropertyDecimal(table, UiStrings.dDb());
            result.CashVariance = PropertyDecimal(table, UiStrings.dDC());
            result.OfficialBlockReason = StringValue(table, UiStrings.dDc()).Trim();
            result.UnmappedAccounts = StringValue(table, UiStrings.dKN()).Trim();
        }

        /// <summary>
        /// Only two source keys count as a comparison; any other value gives no comparison and
        /// source None. The mode is always Automatic here.
        /// </summary>
        private static ReportComparisonResolution ResolveComparison(DataTable table)
        {
            string sourceKey = StringValue(table, UiStrings.Dfl()).Trim();
            bool fiscalYear = string.Equals(sourceKey,
                UiStrings.DYy(), StringComparison.OrdinalIgnoreCase);
            bool stored = string.Equals(sourceKey,
                UiStrings.Dfo(), StringComparison.OrdinalIgnoreCase);
            ReportComparisonResolution resolution = new ReportComparisonResolution
            {
                Mode = ReportComparisonMode.Automatic,
                HasComparison = fiscalYear || stored,
                Source = fiscalYear ? FinancialComparisonPreviousSource.PreviousFiscalYear
                       : stored ? FinancialComparisonPreviousSource.AnnualStatementSnapshot
                       : FinancialComparisonPreviousSource.None,
                PreviousFrom = DataTableDate(table, UiStrings.dDg()),
                PreviousAsOf = DataTableDate(table, UiStrings.dDH()),
                SourceCaption = StringValue(table, UiStrings.DGy()).Trim()
            };
            int previousYearId;
            // The previous fiscal year id is kept only for the fiscal-year source and only when it
            // parses as a positive integer.
            if (int.TryParse(StringValue(table, UiStrings.dKJ()),
                    NumberStyles.Integer, Inv, out previousYearId) && previousYearId > 0 && fiscalYear)
            {
                resolution.PreviousFiscalYearId = previousYearId;
            }
            // A blank source caption stays blank when a comparison exists and otherwise gets the
            // same no-previous-year text the chip uses.
            if (string.IsNullOrWhiteSpace(resolution.SourceCaption))
            {
                resolution.SourceCaption = resolution.HasComparison
                    ? string.Empty
                    : UiStrings.dDh();
            }
            return resolution;
        }

        /// <summary>
        /// Joins the table's validation messages with a source line, adding a line break only when
        /// both are present.
        /// </summary>
        private static string ResolveStatusTooltip(DataTable table)
        {
            string messages = AccountingValidationUiHelper.GetMessages(table) ?? string.Empty;
            string source = StringValue(table, UiStrings.DGy());
            if (!string.IsNullOrWhiteSpace(source))
            {
                messages = string.IsNullOrWhiteSpace(messages)
                    ? UiStrings.Dse() + source
                    : messages + Environment.NewLine + UiStrings.Dse() + source;
            }
            return messages;
        }

        private static Border NewStripBar(out TextBlock glyphText, out TextBlock messageText, CornerRadius cornerRadius)
        {
            // The glyph is top-aligned with a small top margin so it lines up with the first line
            // of a wrapping message.
            glyphText = ReportGlyphs.Glyph(UiStrings.elz(), 13d, ReportBrushes.PrimaryDark);
            glyphText.VerticalAlignment = VerticalAlignment.Top;
            glyphText.Margin = new Thickness(0d, 3d, 0d, 0d);
            messageText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8d, 0d, 0d, 0d)
            };
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            content.Children.Add(glyphText);
            Grid.SetColumn(messageText, 1);
            content.Children.Add(messageText);
            return new Border
            {
                Padding = new Thickness(14d, 7d, 14d, 7d),
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                Background = ReportBrushes.HeaderBackground,
                CornerRadius = cornerRadius,
                Visibility = Visibility.Collapsed,
                Child = content
            };
        }

        private static void ApplyStripState(Border bar, TextBlock glyphText, TextBlock messageText,
            ReportValidationStatus state)
        {
            // Info, None and any other status fall to the default neutral style.
            switch (state)
            {
                case ReportValidationStatus.Danger:
                    bar.Background = ReportBrushes.DangerSoft;
                    glyphText.Text = UiStrings.elZ();
                    glyphText.Foreground = ReportBrushes.Danger;
                    messageText.Foreground = ReportBrushes.Danger;
                    break;
                case ReportValidationStatus.Warning:
                    bar.Background = ReportBrushes.WarningSoft;
                    glyphText.Text = UiStrings.uJ();
                    glyphText.Foreground = ReportBrushes.Warning;
                    messageText.Foreground = ReportBrushes.Warning;
                    break;
                case ReportValidationStatus.Ok:
                    bar.Background = ReportBrushes.SuccessSoft;
                    glyphText.Text = UiStrings.egP();
                    glyphText.Foreground = ReportBrushes.Positive;
                    messageText.Foreground = ReportBrushes.Positive;
                    break;
                default:
                    bar.Background = ReportBrushes.HeaderBackground;
                    glyphText.Text = UiStrings.elz();
                    glyphText.Foreground = ReportBrushes.PrimaryDark;
                    messageText.Foreground = ReportBrushes.Navy;
                    break;
            }
        }

        private static bool HasColumn(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name);
        }

        /// <summary>
        /// Convert.ToString turns DBNull into an empty string, so a missing column and a null value
        /// both read as empty.
        /// </summary>
        private static string StringValue(DataRow row, string name)
        {
            return HasColumn(row, name) ? (Convert.ToString(row[name], Inv) ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// The fallback column is read only when the preferred column does not exist; an existing
        /// but empty preferred column gives an empty string.
        /// </summary>
        private static string StringValue(DataRow row, string preferred, string fallback)
        {
            string text = StringValue(row, preferred);
            return text.Length > 0 ? text : (HasColumn(row, preferred) ? string.Empty : StringValue(row, fallback));
        }

        /// <summary>
        /// Accepts a real bool, text that bool.TryParse accepts, or a number, where nonzero is
        /// true; a missing column, null or unreadable value is false.
        /// </summary>
        private static bool BoolValue(DataRow row, string name)
        {
            if (!HasColumn(row, name))
            {
                return false;
            }
            object value = row[name];
            if (value == null || value is DBNull)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            bool parsed;
            if (bool.TryParse(Convert.ToString(value, Inv), out parsed))
            {
                return parsed;
            }
            decimal number = ReportAmountFormat.ToDecimal(value) ?? 0m;
            return number != 0m;
        }

        /// <summary>
        /// Null when the column is absent; otherwise whatever ReportAmountFormat.ToDecimal yields
        /// for the cell.
        /// </summary>
        private static decimal? DecimalValue(DataRow row, string name)
        {
            return HasColumn(row, name) ? ReportAmountFormat.ToDecimal(row[name]) : null;
        }

        private static string StringValue(DataTable table, string name)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(name))
            {
                return string.Empty;
            }
            object value = table.ExtendedProperties[name];
            return value == null || value is DBNull ? string.Empty : (Convert.ToString(value, Inv) ?? string.Empty);
        }

        /// <summary>
        /// Unlike BoolValue, numeric values are not interpreted here: only a bool or parseable
        /// "true"/"false" text overrides the fallback.
        /// </summary>
        private static bool PropertyBool(DataTable table, string name, bool fallback)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(name))
            {
                return fallback;
            }
            object value = table.ExtendedProperties[name];
            if (value is bool)
            {
                return (bool)value;
            }
            bool parsed;
            return value != null && !(value is DBNull) && bool.TryParse(Convert.ToString(value, Inv), out parsed)
                ? parsed : fallback;
        }

        /// <summary>
        /// A missing property or unreadable value gives 0.
        /// </summary>
        private static decimal PropertyDecimal(DataTable table, string name)
        {
            return table == null || !table.ExtendedProperties.ContainsKey(name)
                ? 0m
                : ReportAmountFormat.ToDecimal(table.ExtendedProperties[name]) ?? 0m;
        }

        /// <summary>
        /// The time part is dropped both from stored DateTime values and from parsed text; anything
        /// unparseable gives null.
        /// </summary>
        private static DateTime? DataTableDate(DataTable table, string name)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(name))
            {
                return null;
            }
            object value = table.ExtendedProperties[name];
            if (value is DateTime)
            {
                return ((DateTime)value).Date;
            }
            DateTime date;
            return value != null && !(value is DBNull) && DateTime.TryParse(Convert.ToString(value, Inv), Inv, DateTimeStyles.None, out date)
                ? date.Date : (DateTime?)null;
        }

        /// <summary>
        /// Attached to both Checked and Unchecked, so either change of the hide-zero box calls
        /// ReloadIfLoaded.
        /// </summary>
        private void OnHideZeroChanged(object sender, RoutedEventArgs e) { ReloadIfLoaded(); }

        #endregion
    }
}
