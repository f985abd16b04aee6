/*
 * Builds an asset-to-ledger reconciliation screen on top of the report surface base. LoadData asks
 * the reconciliation service for lines as of the query's date range and cost center. It groups
 * those lines into sectioned grid rows with subtotals and a grand net-difference row. It also
 * builds a ReconciliationReport holding one check per group. ApplyResult then sends the rows to
 * the grid and the report to the strip under it, and fills the chips, validation messages and
 * title from the same payload. BuildContent must run before ApplyResult, because ApplyResult
 * writes to the grid and strip fields that BuildContent creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.Reports.Sdg;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Assets;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Asset reconciliation report. Compares the asset register with the
    /// general ledger, group by group, and lists ledger postings that have
    /// no asset record.
    /// </summary>
    internal sealed class AssetReconciliationSurface : ReportSurfaceBase<AssetReconciliationPayload>
    {
        /// <summary>
        /// Filter-bar key for the "Only differences" toggle. ConfigureFilters registers it and
        /// LoadData reads it back, so both must use this same string.
        /// </summary>
        private const string KeyOnlyDifferences = "onlyDiff";

        /// <summary>
        /// Every date and number shown in text is formatted with the invariant culture, so dates
        /// always read as yyyy/MM/dd with Western digits whatever the UI culture is.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Both fields are null until BuildContent runs. ApplyResult uses them without a null
        /// check.
        /// </summary>
        private StatementGrid _grid;
        private ReconciliationStrip _strip;

        public AssetReconciliationSurface(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReportCatalog.ReconciliationReportPermissionKey, ReportCatalog.ReconciliationReportTitle)
        {
        }

        protected override string NoDataTitle => "لا توجد أصول تطابق الفلاتر";
        protected override string NoDataHint => "اختر تاريخًا لا يسبق أول قيد للأصول.";
        protected override string LoadFailedMessage => "تعذّر إعداد تقرير التسوية.";
        /// <summary>
        /// The report loads as soon as the screen opens, using the filter defaults, without waiting
        /// for the user to press a load button.
        /// </summary>
        protected override bool AutoLoadOnOpen { get { return true; } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear("Fiscal year")
                .UseDateRange(ReportDateMode.Range, null)
                .AddToggle(KeyOnlyDifferences, "Only differences", false, "Show unreconciled groups only")
                .UseCostCenter("Cost center");
            // Child cost centers can't be included, so a chosen cost center filters on that center
            // alone.
            bar.CostCenter.AllowIncludeChildren = false;
        }

        protected override UIElement BuildContent()
        {
            // The code column holds the account code and the caption column holds the group or
            // account name. Sorting is allowed on the grid.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = "Account",
                CodeWidth = 120,
                CaptionHeader = "Group",
                CaptionMinWidth = 260
            };
            // Registers the grid with the base class as its primary grid.
            PrimaryGrid = _grid;

            _strip = new ReconciliationStrip();
            // Two rows: the grid takes all remaining height, and the reconciliation strip sits
            // below at its natural height.
            Grid layout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { _grid }
            };
            Grid.SetRow(_strip, 1);
            layout.Children.Add(_strip);
            return layout;
        }

        protected override AssetReconciliationPayload LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Disposed assets are always included, so assets disposed within the period still
            // count toward the register side.
            AssetReconciliationResult result = new AssetLedgerReconciliationService(null).Build(new AssetRegisterQuery
            {
                AsOfDate = query.DateTo,
                FromDate = query.DateFrom,
                CostCenterID = query.CostCenterId,
                IncludeDisposed = true
            });
            // Cancellation is checked only after the service call returns, so the build itself
            // can't be interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            AssetReconciliationPayload data = new AssetReconciliationPayload { Data = result };
            // With no lines at all, the payload has no rows and no report, so HasData returns
            // false.
            if (result.Lines.Count == 0)
            {
                return data;
            }

            bool onlyDifferences = query.Toggle(KeyOnlyDifferences, false);

            // Fixed display order of the sections. LedgerOnly is shown last, and any kind left out
            // of this array would never be displayed.
            AssetReconciliationKind[] order =
            {
                AssetReconciliationKind.Cost,
                AssetReconciliationKind.Accumulated,
                AssetReconciliationKind.Impairment,
                AssetReconciliationKind.Expense,
                AssetReconciliationKind.LedgerOnly
            };

            foreach (AssetReconciliationKind kind in order)
            {
                AssetReconciliationKind captured = kind;
                // Lines are filtered to this kind and, when the toggle is on, to unreconciled
                // lines only. They are then sorted by account code using ordinal comparison, so
                // "1000" comes before "200".
                List<AssetReconciliationLine> lines = result.Lines
                    .Where(l => l.Kind == captured)
                    .Where(l => !onlyDifferences || !l.IsReconciled)
                    .OrderBy(l => l.AccountCode, StringComparer.Ordinal)
                    .ToList();
                // A group left empty by the toggle gets no section header and no subtotal row.
                if (lines.Count == 0)
                {
                    continue;
                }

                // The section header takes its caption from the first line of the group, so every
                // line of a kind is assumed to share one KindCaption.
                data.Rows.Add(new StatementRow(StatementRowKind.Section, lines[0].KindCaption, 0)
                {
                    Key = captured.ToString()
                });
                foreach (AssetReconciliationLine line in lines)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The key combines account code and kind, for example "1210|Cost". This keeps
                    // the same account unique across different sections. Tag holds the source line
                    // for later use.
                    StatementRow row = new StatementRow(StatementRowKind.Leaf, line.AccountName, 1)
                    {
                        Key = line.AccountCode + "|" + captured,
                        Code = line.AccountCode,
                        Tag = line
                    };
                    // Note falls back to the first four asset entries, joined by a separator, when
                    // the line has no note of its own.
                    row.Set("Register", line.RegisterAmount)
                        .Set("Ledger", line.LedgerAmount)
                        .Set("Difference", line.Difference)
                        .Set("Assets", line.AssetCount)
                        .Set("Status", line.IsReconciled ? "Reconciled" : "Differs")
                        .Set("Note", line.Note.Length > 0 ? line.Note : string.Join("، ", line.Assets.Take(4)));
                    data.Rows.Add(row);
                }

                // The subtotal covers only the rows that are shown. With the toggle on, reconciled
                // accounts are left out of these sums.
                data.Rows.Add(new StatementRow(StatementRowKind.Total, "Total " + lines[0].KindCaption, 1)
                    .Set("Register", lines.Sum(l => l.RegisterAmount))
                    .Set("Ledger", lines.Sum(l => l.LedgerAmount))
                    .Set("Difference", lines.Sum(l => l.Difference))
                    .Set("Assets", lines.Sum(l => l.AssetCount)));
            }

            // The grand row uses the service's TotalDifference and overall status, not a sum of
            // the subtotals. It therefore ignores the toggle filter.
            StatementRow grand = new StatementRow(StatementRowKind.Grand, "Net difference", 0)
                .Set("Difference", result.TotalDifference)
                .Set("Status", result.IsReconciled ? "Reconciled" : "Differs");
            data.Totals.Add(grand);

            // The strip report is built from the full, unfiltered result, so its checks can differ
            // from the filtered grid subtotals.
            data.Report = BuildFinancialReport(result, query);
            return data;
        }

        /// <summary>
        /// Shape the reconciliation as a financial-statement report for the
        /// ReconciliationStrip - one check per group, plus one for ledger
        /// postings without an asset record.
        /// </summary>
        private static ReconciliationReport BuildFinancialReport(AssetReconciliationResult result, ReportQuery query)
        {
            // Marked completed from the start. Its tolerance is the service's tolerance, passed on
            // unchanged.
            ReconciliationReport report = new ReconciliationReport
            {
                Primary = FinancialStatementKind.BalanceSheet,
                ScopeCaption = "As of " + query.DateTo.ToString("yyyy/MM/dd", Inv),
                Tolerance = result.Tolerance,
                Completed = true
            };

            // LedgerOnly is left out here and handled separately below, because it has no register
            // side.
            AssetReconciliationKind[] groups =
            {
                AssetReconciliationKind.Cost, AssetReconciliationKind.Accumulated,
                AssetReconciliationKind.Impairment, AssetReconciliationKind.Expense
            };
            foreach (AssetReconciliationKind kind in groups)
            {
                AssetReconciliationKind captured = kind;
                List<AssetReconciliationLine> lines = result.Lines
                    .Where(l => l.Kind == captured)
                    .ToList();
                if (lines.Count == 0)
                {
                    continue;
                }

                // Unlike the grid, these totals always cover every line of the kind, with no
                // toggle filter applied.
                decimal registerTotal = lines.Sum(l => l.RegisterAmount);
                decimal ledgerTotal = lines.Sum(l => l.LedgerAmount);
                // Severity is chosen from each line's IsReconciled flag, not by comparing the
                // rounded group difference against the tolerance.
                List<AssetReconciliationLine> differing = lines
                    .Where(l => !l.IsReconciled)
                    .ToList();

                // Difference is rounded to 3 decimals away from zero; for example, register
                // 1000.0005 minus ledger 1000 gives 0.001. The note lists at most six differing
                // account codes.
                report.Checks.Add(new ReconciliationCheck
                {
                    Invariant = lines[0].KindCaption,
                    Code = "Reconciliation",
                    Label = lines[0].KindCaption,
                    LeftCaption = "Asset register",
                    LeftAmount = registerTotal,
                    RightCaption = "General ledger",
                    RightAmount = ledgerTotal,
                    Difference = Math.Round(registerTotal - ledgerTotal, 3, MidpointRounding.AwayFromZero),
                    Tolerance = result.Tolerance,
                    Severity = differing.Count == 0
                        ? FinancialStatementValidationSeverity.Ok
                        : FinancialStatementValidationSeverity.Danger,
                    Note = differing.Count == 0
                        ? string.Empty
                        : "Accounts with difference: " + string.Join("، ", differing.Take(6).Select(l => l.AccountCode))
                });
            }

            List<AssetReconciliationLine> ledgerOnly = result.Lines
                .Where(l => l.Kind == AssetReconciliationKind.LedgerOnly)
                .ToList();
            // The check is added only when ledger-only lines exist. Its register side is fixed at
            // zero, so the difference is the negated ledger sum; for example, ledger 250 gives
            // −250.
            if (ledgerOnly.Count > 0)
            {
                // Always a warning, not danger, whatever the amount.
                report.Checks.Add(new ReconciliationCheck
                {
                    Invariant = "Posted without an asset record",
                    Code = "Reconciliation",
                    Label = "Non-asset accounts",
                    LeftCaption = "Asset register",
                    LeftAmount = 0,
                    RightCaption = "General ledger",
                    RightAmount = ledgerOnly.Sum(l => l.LedgerAmount),
                    Difference = -ledgerOnly.Sum(l => l.LedgerAmount),
                    Tolerance = result.Tolerance,
                    Severity = FinancialStatementValidationSeverity.Warning,
                    Note = string.Join("، ", ledgerOnly.Take(6).Select(l => l.AccountCode))
                });
            }

            return report;
        }

        /// <summary>
        /// Only grid rows count. A result whose rows were all removed by the toggle counts as
        /// having no data, even if it has a grand total and a report.
        /// </summary>
        protected override bool HasData(AssetReconciliationPayload result)
        {
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, AssetReconciliationPayload result)
        {
            // The grid is set up again on every apply, with two-decimal amounts, before the
            // columns and rows are replaced.
            _grid.ShowCodeColumn = true;
            _grid.ShowDrillColumn = false;
            _grid.AmountFormat = ReportAmountFormat.FromDecimals(2, true, true);
            _grid.SetColumns(BuildColumns());
            // The grand row is passed as totals only when present, otherwise as null.
            _grid.SetRows(result.Rows, result.Totals.Count > 0 ? result.Totals : null);

            // The strip is cleared whenever HasData is false.
            _strip.SetReport(HasData(result) ? result.Report : null);

            AssetReconciliationResult data = result.Data;
            // Status reads, for example, "Differences: 3 account(s)" when three accounts differ.
            // Tolerance uses "0.###", so 0.005 shows as "0.005" and 1 shows as "1". A null Data
            // yields zero counts and a Danger tone.
            List<ReportChip> chips = new List<ReportChip>
            {
                new ReportChip("As of", "Comparison", query.DateTo.ToString("yyyy/MM/dd", Inv), ReportChipTone.Neutral, null),
                new ReportChip(null, "Status", data != null && data.IsReconciled ? "Reconciled" : ("Differences: " + (data == null ? 0 : data.DifferenceCount).ToString(Inv) + " account(s)"), data != null && data.IsReconciled ? ReportChipTone.Success : ReportChipTone.Danger, null),
                new ReportChip(null, "Tolerance", (data == null ? 0m : data.Tolerance).ToString("0.###", Inv), ReportChipTone.Neutral, null)
            };
            // The cost-center chip is added only when a specific center is chosen.
            if (query.CostCenterId > 0)
            {
                chips.Add(new ReportChip(null, "Cost center", query.CostCenterName, ReportChipTone.Info, null));
            }
            SetChips(chips);

            // Service notes are marked Ok or Warning according to overall status. At most 12
            // unreconciled lines are added as danger messages.
            List<ReportValidationMessage> messages = new List<ReportValidationMessage>();
            if (data != null)
            {
                foreach (string note in data.Notes)
                {
                    messages.Add(new ReportValidationMessage(data.IsReconciled ? ReportValidationStatus.Ok : ReportValidationStatus.Warning, "Reconciliation", note));
                }
                foreach (AssetReconciliationLine line in data.Unreconciled.Take(12))
                {
                    messages.Add(new ReportValidationMessage(ReportValidationStatus.Danger, "Difference", line.KindCaption + " | Account " + line.AccountCode + " | Register " + line.RegisterAmount.ToString("N2", Inv) + " | Ledger " + line.LedgerAmount.ToString("N2", Inv) + " | Difference " + line.Difference.ToString("N2", Inv)));
                }
            }
            // Overall validation is None without data, otherwise Ok or Danger to match the
            // result's IsReconciled.
            Shell.SetValidation(new ReportValidationState(
                data == null ? ReportValidationStatus.None : (data.IsReconciled ? ReportValidationStatus.Ok : ReportValidationStatus.Danger),
                messages,
                string.Empty));

            // The title shows the closing date of the query.
            SetDynamicTitle(ReportTitle + " as of " + query.DateTo.ToString("yyyy/MM/dd", Inv));
        }

        /// <summary>
        /// The keys here must match the Set keys used in LoadData ("Register", "Ledger",
        /// "Difference", "Assets", "Status", "Note"), or those values won't show.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            yield return ReportColumnDefinition.Amount("Register", "Asset register", null, 150);
            yield return ReportColumnDefinition.Amount("Ledger", "General ledger", null, 150);
            yield return ReportColumnDefinition.Amount("Difference", "Register − ledger", null, 140);
            yield return ReportColumnDefinition.Integer("Assets", "Number of assets", 96);
            yield return new ReportColumnDefinition("Status", "Status", ReportColumnKind.Text)
            {
                Width = 90,
                MinWidth = 70,
                PrintWeight = 0.6F
            };
            yield return new ReportColumnDefinition("Note", "Explanation / reference", ReportColumnKind.Text)
            {
                Width = 320,
                MinWidth = 180,
                PrintWeight = 1.6F
            };
        }

        /// <summary>
        /// Keeps the base request and only asks for landscape output, to fit the wide note column.
        /// A null request is returned unchanged.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.PreferLandscape = true;
            }
            return request;
        }
    }
}
