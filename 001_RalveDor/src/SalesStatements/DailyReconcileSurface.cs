/*
 * Builds the cash-box reconciliation report screen. ConfigureFilters sets up the filter bar and a
 * QueryBuilding hook that writes the selected cash box detail into the query. LoadData asks
 * KashfHisab for the reconciliation and has DaqiqCashReconcileService turn it into a printable
 * DataTable. It then converts that table into StatementRows, gathers every amount to pick a
 * display format, counts overdrawn days and builds a validation state. ApplyResult pushes the
 * model into the grid created by BuildContent, so BuildContent must run first. The print builder
 * works from the same DataTable rather than from the grid rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DevExpress.Utils;
using Localization2;
using Messages;

namespace SalesStatements
{
    /// <summary>
    /// Daily Reconcile — per-day debit/credit totals with a running balance for
    /// one cash box, or for all cash boxes, across a date range. The journal
    /// variants show debit, credit and their difference instead.
    /// </summary>
    internal sealed class DailyReconcileSurface : ReportSurfaceBase<CashReconciliationData>
    {
        private const string ReportCode = "RptDailyReconcile";

        private const string KeyGranularity = "granularity";
        private const string KeyCashBoxCode = "cashboxcode";

        private const string KeyPeriod = "Period";
        private const string KeyOpening = "Opening";
        private const string KeyDebit = "Debit";
        private const string KeyCredit = "Credit";
        private const string KeyNet = "NetChange";
        private const string KeyRunning = "RunningBalance";
        private const string KeyTotalDebit = "TotalDebit";
        private const string KeyTotalCredit = "TotalCredit";
        private const string KeyDiff = "Diff";

        /// <summary>
        /// Invariant culture keeps row-key indexes and the numbers in validation text independent
        /// of the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Created in BuildContent and read in ApplyResult without a null check, so ApplyResult
        /// relies on BuildContent having run.
        /// </summary>
        private StatementGrid _grid;

        public DailyReconcileSurface(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, UiStrings.DailyReconcileReportCode(), UiStrings.DailyReconcileTitle())
        {
        }

        protected override string IdleTitle
        {
            get { return UiStrings.DailyReconcileIdleTitle(); }
        }

        protected override string NoDataTitle
        {
            get { return UiStrings.DailyReconcileNoDataTitle(); }
        }

        protected override string NoDataHint
        {
            get { return UiStrings.DailyReconcileNoDataHint(); }
        }

        protected override string LoadFailedMessage
        {
            get { return UiStrings.DailyReconcileLoadFailed(); }
        }

        /// <summary>
        /// The level choice offers four variants and defaults to daily; ResolveVariant later reads
        /// it back under the same FilterLevel key.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar
                .UseFiscalYear(UiStrings.FilterFiscalYear())
                .UseDateRange(ReportDateMode.Range, null)
                .UseCashBox(UiStrings.FilterCashBox(), UiStrings.CashBoxGridTitle())
                .AddChoice(
                    UiStrings.FilterLevel(),
                    UiStrings.ChoiceDailyPivotTitle(),
                    new[]
                    {
                        ReportOptions.Item(UiStrings.ChoiceDaily(), UiStrings.ChoiceDailyLabel()),
                        ReportOptions.Item(UiStrings.ChoiceDay(), UiStrings.ChoiceDayLabel()),
                        ReportOptions.Item(UiStrings.ChoiceJournalBase(), UiStrings.ChoiceJournalBaseLabel()),
                        ReportOptions.Item(UiStrings.ChoiceJournalForeign(), UiStrings.ChoiceJournalForeignLabel())
                    },
                    UiStrings.ChoiceDaily(),
                    UiStrings.FilterLevelHint(),
                    true)
                .UseCostCenter(UiStrings.FilterCostCenter());

            // Only the selected cost center itself is offered, with no option to include its
            // children.
            bar.CostCenter.AllowIncludeChildren = false;

            // Runs while the query is built, storing the cash box detail under ChoiceCashBoxId so
            // LoadData and FormatCashBoxScope can read it back through query.Choice.
            bar.QueryBuilding += delegate(ReportQueryBuilder query)
            {
                var cashBox = bar.CashBox != null ? bar.CashBox.SelectedItem : null;
                // No cash box, an Id of 0 or less, or a null Detail all store an empty string. For
                // example, a cash box with Id 0 leaves the detail empty.
                query.Choices[UiStrings.ChoiceCashBoxId()] = cashBox != null && cashBox.Id > 0 ? cashBox.Detail ?? string.Empty : string.Empty;

                string label;
                // The level caption is prefixed only when it is non-blank, so a missing or empty
                // caption never shows a bare prefix.
                if (query.ChoiceCaptions.TryGetValue(UiStrings.FilterLevel(), out label) && !string.IsNullOrWhiteSpace(label))
                {
                    query.ChoiceCaptions[UiStrings.FilterLevel()] = MessageTexts.CashBoxLevelPrefix() + label;
                }
            };
        }

        protected override System.Windows.UIElement BuildContent()
        {
            // Sorting is off, so rows keep the order the source returned, which the
            // running-balance column follows.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.ColumnHeaderCode(),
                CodeWidth = 104,
                CaptionHeader = UiStrings.CashBoxCaptionHeader(),
                CaptionMinWidth = 220
            };
            // The grid is registered with the base as its primary grid and is also returned as the
            // screen content.
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Column keys match the keys LoadData sets on each row. Journal data gets three amount
        /// columns; the balance view gets five, with debit and credit under a shared movement group
        /// header.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns(CashReconciliationData result)
        {
            yield return ReportColumnDefinition.Text(UiStrings.ColumnPeriod(), UiStrings.ColumnHeaderPeriod(), 0.7);

            if (result.IsJournal)
            {
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnJournalDebit(), UiStrings.ColumnHeaderJournalDebit(), null, 128);
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnJournalCredit(), UiStrings.ColumnHeaderJournalCredit(), null, 128);
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnJournalDiff(), UiStrings.ColumnHeaderJournalDiff(), null, 136);
            }
            else
            {
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnOpening(), UiStrings.ColumnHeaderOpening(), null, 132);
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnDebit(), UiStrings.ColumnHeaderDebit(), UiStrings.GroupMovement(), 124);
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnCredit(), UiStrings.ColumnHeaderCredit(), UiStrings.GroupMovement(), 124);
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnNetChange(), UiStrings.ColumnHeaderNetChange(), null, 128);
                yield return ReportColumnDefinition.Amount(UiStrings.ColumnRunningBalance(), UiStrings.ColumnHeaderRunning(), null, 136);
            }
        }

        protected override CashReconciliationData LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            // A cash box id of 0 or less means all cash boxes; in that case null is passed to the
            // source instead of an id.
            var cashBoxId = ReportQueryLookups.CashBoxAccountId(query);
            var allCashBoxes = cashBoxId <= 0;
            var result = new CashReconciliationData
            {
                AllCashBoxes = allCashBoxes
            };
            var statement = new KashfHisab();
            statement.CurrentCostCenterID = query.CostCenterId;
            statement.CurrentFiscalYearID = query.FiscalYearId;
            // Both dates are cut to their date part, so any time of day on the picked values does
            // not change the range.
            var source = statement.GetCashboxReconciliation(query.DateFrom.Date, query.DateTo.Date, allCashBoxes ? null : (int?)cashBoxId, ResolveVariant(query));
            // Cancellation is checked after the source call and again for each row, throwing
            // OperationCanceledException when requested.
            cancellationToken.ThrowIfCancellationRequested();
            result.PrintTable = DaqiqCashReconcileService.BuildPrintableTable(source, allCashBoxes, query.Choice(UiStrings.ChoiceCashBoxId(), string.Empty));
            // A null or empty table returns a model with no rows and IsJournal left false, which
            // HasData then reports as no data.
            if (result.PrintTable == null || result.PrintTable.Rows.Count == 0)
            {
                return result;
            }

            // Journal mode is detected from the returned table itself, not from the chosen
            // variant.
            result.IsJournal = DaqiqCashReconcileService.IsJournalDataset(result.PrintTable);
            // Collects every amount that will be shown, so ReportAmountFormat.ForValues can pick
            // one format that fits them all. Null opening or running values are skipped.
            var values = new List<decimal>();
            foreach (System.Data.DataRow row in result.PrintTable.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var isTotal = DaqiqCashReconcileService.IsTotalRow(row);
                // Total rows take ItemCodeHeader as caption and the total key. Detail keys use the
                // count of rows added so far, so the third detail row gets the prefix plus "2". A
                // total row is never added to Rows, so it does not use up an index.
                var statementRow = new StatementRow(isTotal ? StatementRowKind.Total : StatementRowKind.Detail, isTotal ? UiStrings.ItemCodeHeader() : RowValues.GetString(row, UiStrings.ColumnName()), 0)
                {
                    Key = isTotal ? UiStrings.TotalRowKey() : UiStrings.KeyDayRowPrefix() + result.Rows.Count.ToString(Inv),
                    Code = RowValues.GetString(row, UiStrings.ColumnCode()),
                    Tag = row
                };
                // The period cell shows the source's Date column as text.
                statementRow.Set(UiStrings.ColumnPeriod(), RowValues.GetString(row, UiStrings.ColumnDate()));

                if (result.IsJournal)
                {
                    var debit = RowValues.GetDecimal(row, UiStrings.ColumnJournalDebit());
                    var credit = RowValues.GetDecimal(row, UiStrings.ColumnJournalCredit());
                    var diff = RowValues.GetDecimal(row, UiStrings.ColumnJournalDiff());
                    statementRow.Set(UiStrings.ColumnJournalDebit(), debit).Set(UiStrings.ColumnJournalCredit(), credit).Set(UiStrings.ColumnJournalDiff(), diff);
                    values.Add(debit);
                    values.Add(credit);
                    values.Add(diff);
                }
                else
                {
                    var debit = RowValues.GetDecimal(row, UiStrings.ColumnDebit());
                    var credit = RowValues.GetDecimal(row, UiStrings.ColumnCredit());
                    var net = RowValues.GetDecimal(row, UiStrings.ColumnNetChange());
                    // Opening and running balance may be absent; they stay null on the row instead
                    // of showing as zero.
                    var opening = RowValues.GetNullableDecimal(row, UiStrings.ColumnOpening());
                    var running = RowValues.GetNullableDecimal(row, UiStrings.ColumnRunningBalance());
                    statementRow.Set(UiStrings.ColumnOpening(), opening).Set(UiStrings.ColumnDebit(), debit).Set(UiStrings.ColumnCredit(), credit).Set(UiStrings.ColumnNetChange(), net).Set(UiStrings.ColumnRunningBalance(), running);
                    values.Add(debit);
                    values.Add(credit);
                    values.Add(net);
                    if (opening.HasValue)
                    {
                        values.Add(opening.Value);
                    }

                    if (running.HasValue)
                    {
                        values.Add(running.Value);
                    }

                    // Only detail rows with a running balance count as overdrawn, so the total row
                    // never adds to the count.
                    if (!isTotal && running.HasValue && DaqiqCashReconcileService.IsOverdrawn(running.Value))
                    {
                        result.OverdrawnCount++;
                    }
                }

                // Only one total is kept; if the table held several total rows, the last one wins.
                if (isTotal) result.Total = statementRow; else result.Rows.Add(statementRow);
            }

            result.Format = ReportAmountFormat.ForValues(values, null);
            result.Validation = BuildValidation(result);
            return result;
        }

        /// <summary>
        /// Any value other than day or the two journal variants, including a missing choice, falls
        /// back to daily.
        /// </summary>
        private static string ResolveVariant(ReportQuery query)
        {
            var mode = query.Choice(UiStrings.FilterLevel(), UiStrings.ChoiceDaily());
            if (mode == UiStrings.ChoiceDay() || mode == UiStrings.ChoiceJournalBase() || mode == UiStrings.ChoiceJournalForeign())
            {
                return mode;
            }

            return UiStrings.ChoiceDaily();
        }

        protected override bool HasData(CashReconciliationData result)
        {
            // Only detail rows count, so a table holding just a total row is treated as empty.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, CashReconciliationData result)
        {
            _grid.CaptionHeader = result.AllCashBoxes ? UiStrings.AllCashBoxesCaptionHeader() : UiStrings.CashBoxCaptionHeader();
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(BuildColumns(result));
            // The total is passed as a footer row only when there are detail rows to total.
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);

            // Starts from the query's own chips and adds an info chip for the all-cash-boxes
            // scope, which has no selected cash box to show.
            var chips = new List<ReportChip>(query.BuildChips(null, false));
            if (result.AllCashBoxes)
            {
                chips.Add(new ReportChip(UiStrings.ChipScope(), string.Empty, UiStrings.AllCashBoxesScope(), ReportChipTone.Info, null));
            }

            SetChips(chips);
            // With no rows, the Empty state is shown instead of the computed validation.
            Shell.SetValidation(result.Rows.Count > 0 ? result.Validation : ReportValidationState.Empty);
            SetDynamicTitle(FormatTitle(result.AllCashBoxes) + UiStrings.PayTypeSeparator() + FormatCashBoxScope(query, result.AllCashBoxes));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Throws InvalidOperationException with the print-prepare message when the payload is
            // not a CashReconciliationData or the query is missing.
            return new DelegateReportPrintBuilder(delegate(ReportOutputRequest request, ReportPrintSettings settings)
            {
                var result = request.Payload as CashReconciliationData;
                var query = request.Query;
                if (result == null || query == null)
                {
                    throw new InvalidOperationException(MessageTexts.PrintPrepareFailed());
                }

                // The cost center part is appended to the subtitle only when a cost center with an
                // id above 0 is selected.
                var subTitle = query.CostCenterId > 0 ? UiStrings.PrintCostCenterScope() + query.CostCenterName : string.Empty;
                return ReportHelpers3.CreateGridReport(
                    new StandardGridPrintExportService.ReportContext
                    {
                        Code = UiStrings.DailyReconcileReportCode(),
                        Title = FormatTitle(result.AllCashBoxes),
                        SubTitle = FormatCashBoxScope(query, result.AllCashBoxes) + UiStrings.PrintSubtitleSeparator() + FormatChoice(query) + subTitle,
                        DateFrom = query.DateFrom,
                        DateTo = query.DateTo,
                        PreferLandscape = true,
                        ForceRightToLeftColumnOrder = true,
                        FooterNote = UiStrings.PrintNoteSignedDailyReconcile()
                    },
                    result.PrintTable,
                    BuildPrintColumns(result),
                    settings,
                    MessageTexts.PrintPrepareFailed());
            }, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // A null request from the base is passed through unchanged; otherwise the analytical
            // template and landscape layout are applied.
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        private static string FormatTitle(bool allCashBoxes)
        {
            if (!allCashBoxes)
            {
                return UiStrings.DailyReconcileCashBoxTitle();
            }

            return UiStrings.DailyReconcileAllCashBoxesTitle();
        }

        private static string FormatChoice(ReportQuery query)
        {
            // Labels come from the resolved variant, so an unknown choice prints with the daily
            // label, matching what LoadData requested.
            var choice = ResolveVariant(query);
            if (choice == UiStrings.ChoiceDay())
            {
                return UiStrings.ChoiceDayLabel();
            }

            if (choice == UiStrings.ChoiceJournalBase())
            {
                return UiStrings.ChoiceJournalBaseLabel();
            }

            if (choice == UiStrings.ChoiceJournalForeign())
            {
                return UiStrings.ChoiceJournalForeignLabel();
            }

            return UiStrings.ChoiceDailyLabel();
        }

        private static string FormatCashBoxScope(ReportQuery query, bool allCashBoxes)
        {
            // With all cash boxes there is no single name, so only the scope text is returned.
            if (allCashBoxes)
            {
                return UiStrings.AllCashBoxesScope();
            }

            var detail = query.Choice(UiStrings.ChoiceCashBoxId(), string.Empty);
            // Builds the prefix plus the cash box name, with the detail in scope brackets only
            // when it is non-blank. An empty detail gives just the prefix and name.
            return UiStrings.CashBoxScopePrefix() + ReportQueryLookups.CashBoxName(query) + (string.IsNullOrWhiteSpace(detail) ? string.Empty : UiStrings.ScopeOpen() + detail + UiStrings.ScopeClose());
        }

        /// <summary>
        /// Builds the printed columns from the DataTable rather than the grid. A serial column
        /// comes first; code and name are added only when the table contains those columns. The
        /// date column follows under the period header, then the amount columns. Widths are
        /// relative fractions.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> BuildPrintColumns(CashReconciliationData result)
        {
            var table = result.PrintTable;
            var hasCode = table != null && table.Columns.Contains(UiStrings.ColumnCode());
            var hasName = table != null && table.Columns.Contains(UiStrings.ColumnName());
            var columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers3.CreateSerialColumn(0.45f)
            };
            if (hasCode)
            {
                columns.Add(ReportHelpers3.CreateTextColumn(UiStrings.ColumnCode(), UiStrings.ColumnHeaderCode(), 0.8f, HorzAlignment.Center));
            }

            if (hasName)
            {
                columns.Add(ReportHelpers3.CreateTextColumn(UiStrings.ColumnName(), UiStrings.ColumnHeaderName(), 1.55f, HorzAlignment.Near));
            }

            columns.Add(ReportHelpers3.CreateTextColumn(UiStrings.ColumnDate(), UiStrings.ColumnHeaderPeriod(), 0.95f, HorzAlignment.Center));
            if (result.IsJournal)
            {
                columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnJournalDebit(), UiStrings.ColumnHeaderJournalDebit(), 1f, UiStrings.AmountColumnFormat()));
                columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnJournalCredit(), UiStrings.ColumnHeaderJournalCredit(), 1f, UiStrings.AmountColumnFormat()));
                // The journal difference uses a print-specific header instead of the grid's
                // header.
                columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnJournalDiff(), UiStrings.ColumnHeaderJournalDiffPrint(), 1f, UiStrings.AmountColumnFormat()));
                return columns;
            }

            columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnOpening(), UiStrings.ColumnHeaderOpening(), 1f, UiStrings.AmountColumnFormat()));
            columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnDebit(), UiStrings.ColumnHeaderDebit(), 0.95f, UiStrings.AmountColumnFormat()));
            columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnCredit(), UiStrings.ColumnHeaderCredit(), 0.95f, UiStrings.AmountColumnFormat()));
            columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnNetChange(), UiStrings.ColumnHeaderNetChange(), 1f, UiStrings.AmountColumnFormat()));
            columns.Add(ReportHelpers3.CreateAmountColumn(UiStrings.ColumnRunningBalance(), UiStrings.ColumnHeaderRunning(), 1.05f, UiStrings.AmountColumnFormat()));

            return columns;
        }

        /// <summary>
        /// Overdrawn days raise a Warning, and an out-of-balance journal total raises Danger.
        /// LoadData counts overdrawn days only for non-journal data, so the two messages never
        /// occur together. Example: 3 overdrawn days give one Warning whose text starts with "3".
        /// </summary>
        private static ReportValidationState BuildValidation(CashReconciliationData result)
        {
            var items = new List<ReportValidationMessage>();
            if (result.OverdrawnCount > 0)
            {
                items.Add(new ReportValidationMessage(ReportValidationStatus.Warning, UiStrings.ValidationOverdrawnTitle(), result.OverdrawnCount.ToString(Inv) + UiStrings.ValidationOverdrawnDetail()));
            }

            if (result.IsJournal && result.Total != null)
            {
                // A missing difference on the total row is treated as 0.
                var diff = result.Total.Amount(UiStrings.ColumnJournalDiff()).GetValueOrDefault();
                if (DaqiqCashReconcileService.IsOutOfBalance(diff))
                {
                    // The absolute value is shown, so a difference of -12.5 and one of 12.5 read
                    // the same.
                    items.Add(new ReportValidationMessage(ReportValidationStatus.Danger, UiStrings.ValidationNotBalancedTitle(), UiStrings.ValidationNotBalancedDetail() + Math.Abs(diff).ToString(UiStrings.AmountFractionFormat(), Inv) + UiStrings.CurrencyParen()));
                }
            }

            // The overall status is the most severe message: Danger over Warning, and Ready when
            // there are no messages.
            return new ReportValidationState(items.Any(delegate(ReportValidationMessage item) { return item.Severity == ReportValidationStatus.Danger; }) ? ReportValidationStatus.Danger : items.Any(delegate(ReportValidationMessage item) { return item.Severity == ReportValidationStatus.Warning; }) ? ReportValidationStatus.Warning : ReportValidationStatus.Ready, items, null);
        }
    }
}
