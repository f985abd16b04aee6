/*
 * Builds a spend breakdown for one project or for all projects, shown in a grid and also printed.
 * Filters for fiscal year, date range, project and a since-start toggle produce a query. LoadData
 * passes that query to ProjectInsightsDataService and turns the result into rows: a collapsible
 * section per spend kind with its document rows, optional cash and inventory-reconciliation
 * sections, summary rows, validation messages and a print table. The print table is filled in the
 * same pass as the rows. ApplyResult then pushes rows, columns, chips, validation and title to the
 * grid and shell. CreatePrintReport builds the printed report from the stored print table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using Localization2;
using Messages;

namespace ProjectReports
{
    /// <summary>
    /// The base class drives the filter bar, loading and output; this class supplies the filters,
    /// the data shaping, the grid layout and the printing.
    /// </summary>
    internal sealed class ProjectSpendBreakdownReport : ReportSurfaceBase<ProjectSpendBreakdownData>
    {
        private const string ReportCode = "RptProjectSpendBreakdown";
        /// <summary>
        /// Every read of this toggle (LoadData, ApplyResult, CreatePrintReport) uses true as its
        /// default, and the filter bar also registers it as on by default.
        /// </summary>
        private const string KeySinceStart = "sinceStart";

        /// <summary>
        /// These keys name the grid cells set through StatementRow.Set. Docs, Qty, Amount, Percent,
        /// Retention and Basis are also print table column names and print column keys, so renaming
        /// one means changing all three places.
        /// </summary>
        private const string KeyDate = "Date";
        private const string KeyDocKind = "DocKind";
        private const string KeyDocs = "Docs";
        private const string KeyQty = "Qty";
        private const string KeyAmount = "Amount";
        private const string KeyPercent = "Percent";
        private const string KeyRetention = "Retention";
        private const string KeyBasis = "Basis";

        /// <summary>
        /// Document ids are formatted with the invariant culture, so row keys, fallback codes and
        /// the project count look the same in every locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// BuildContent assigns this field and ApplyResult uses it, so BuildContent must run before
        /// any result is applied.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// Holds the project selection: it attaches to the filter bar, restores its saved state,
        /// validates the query and reads the chosen id and name back from a query.
        /// </summary>
        private readonly ProjectLookupFilter _project = new ProjectLookupFilter(
            UiStrings.ProjectFilterLabel(), UiStrings.AllProjectsText());

        public ProjectSpendBreakdownReport(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReportCode, UiStrings.SpendReportTitle())
        {
        }

        protected override string IdleTitle
        {
            get { return UiStrings.ProjectPickerTitle(); }
        }

        protected override string NoDataTitle
        {
            get { return UiStrings.ProjectNoDataTitle(); }
        }

        protected override string NoDataHint
        {
            get { return UiStrings.ProjectNoDataHint(); }
        }

        protected override string LoadFailedMessage
        {
            get { return UiStrings.ProjectLoadFailed(); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // The fiscal year picker and the free date range supply query.DateFrom and
            // query.DateTo, which LoadData and the print header use.
            bar.UseFiscalYear(UiStrings.FiscalYearLabel()).UseDateRange(ReportDateMode.Range, null);
            _project.AttachToFilterBar(bar);
            bar.AddToggle(KeySinceStart, UiStrings.SinceStartLabel(), true, UiStrings.SinceStartHint());
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // The saved project choice can only be restored once the filters exist; LifetimeToken
            // stops the restore when the report closes.
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // Only the project filter's own state decides whether the query is valid; the query
            // argument itself is not inspected.
            return _project.GetFailureMessage();
        }

        /// <summary>
        /// Because this is async void, nothing can catch its exceptions from outside. Cancellation
        /// is swallowed on purpose and any other failure goes to DaqiqUiGuard. Ids of zero or less
        /// are ignored, and a load is requested only when SelectById reports that the project was
        /// selected.
        /// </summary>
        internal async void LoadCenterAsync(int centerId)
        {
            if (IsClosed || centerId <= 0)
            {
                return;
            }

            try
            {
                if (_project.SelectById(centerId))
                {
                    await RequestLoadAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, MessageTexts.OpenReportFailed(), ReportCode, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        protected override UIElement BuildContent()
        {
            // Sorting is off, so rows stay in the order LoadData emits them: each section directly
            // followed by its document rows, and sections grouped under their headers.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.CodeHeader(),
                CodeWidth = 120,
                CaptionHeader = UiStrings.PurposeHeader(),
                CaptionMinWidth = 260
            };
            // Drill clicks go to OnDrill, which passes the row's Drill object (possibly null after
            // ApplyResult) to OpenDrill.
            _grid.DrillRequested += OnDrill;
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override ProjectSpendBreakdownData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var result = new ProjectSpendBreakdownData();
            // The toggle is read from the query with the same true default that was used when it
            // was registered.
            var sinceStart = query.Toggle(KeySinceStart, true);
            // A center id of 0 means no single project is selected; projectScope below depends on
            // this.
            var centerId = ProjectLookupFilter.ReadSelectedId(query);
            var data = new ProjectInsightsDataService().LoadSpendBreakdown(centerId, query.DateFrom.Date, query.DateTo.Date, sinceStart);
            // The service call may be slow, so cancellation is checked as soon as it returns and
            // again for each kind.
            cancellationToken.ThrowIfCancellationRequested();
            result.Data = data;

            // Collects every amount shown in a section or total so ReportAmountFormat.ForValues
            // can size the number format across all of them.
            var amounts = new List<decimal>();
            var validations = new List<ReportValidationMessage>();
            var printTable = CreatePrintTable();
            // With all projects in scope, document rows prefix their text with the project's
            // center name so rows from different projects can be told apart.
            var projectScope = centerId == 0;
            var total = data.TotalCost;

            foreach (var kind in data.Kinds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A kind with a zero amount and no documents produces no section, no print row and
                // no amount entry.
                if (kind.Amount == 0m && kind.Documents.Count == 0)
                {
                    continue;
                }

                var key = UiStrings.KindKeyPrefix() + kind.Key;
                // Share of the total cost, rounded to 2 places with midpoints away from zero. For
                // example, an amount of 500 with a total of 2,000 gives 25.00, and 1 of 3 gives
                // 33.33. A zero total gives 0 instead of dividing by zero.
                var percent = total == 0m ? 0m : Math.Round(kind.Amount / total * 100m, 2, MidpointRounding.AwayFromZero);
                var qty = QuantityTextWithRule(kind);
                // Sections start collapsed. Their key (prefix plus kind key) becomes the ParentKey
                // of the kind's document rows.
                var section = new StatementRow(StatementRowKind.Section, kind.Title, 0)
                {
                    Key = key,
                    Tag = kind,
                    IsExpanded = false
                };
                section.Set(KeyDocs, kind.DocumentCount).Set(KeyQty, qty).Set(KeyAmount, kind.Amount).Set(KeyPercent, percent).Set(KeyBasis, kind.Basis);
                if (kind.RetentionOutstanding.HasValue)
                {
                    section.Set(KeyRetention, kind.RetentionOutstanding.Value);
                }
                result.Rows.Add(section);
                amounts.Add(kind.Amount);
                // Values must follow CreatePrintTable's column order: name, docs, qty, amount,
                // percent, retention, basis, print kind. DBNull fills the retention column when
                // there is none.
                printTable.Rows.Add(kind.Title, kind.DocumentCount, qty, kind.Amount, percent,
                    kind.RetentionOutstanding.HasValue ? (object)kind.RetentionOutstanding.Value : DBNull.Value,
                    kind.Basis, UiStrings.KindPrintSection());

                // Document rows go only to the grid; the print table holds one line per kind.
                foreach (var document in kind.Documents)
                {
                    result.Rows.Add(DocumentRow(key, document, projectScope));
                }
            }

            // The cash header appears when either cash figure is non-zero. Each AddCashSection
            // call still skips its own section when it has no amount and no documents, so the
            // header may show only one of the two sections.
            if (data.CashPaid != 0m || data.CashReceived != 0m)
            {
                result.Rows.Add(new StatementRow(StatementRowKind.Header, UiStrings.CashSectionTitle(), 0)
                {
                    Key = UiStrings.CashSectionKey()
                });
                AddCashSection(result, printTable, UiStrings.CashPaidTitle(), UiStrings.CashPaidKey(),
                    data.CashPaid, data.CashPaidDocuments, projectScope, amounts);
                AddCashSection(result, printTable, UiStrings.CashReceivedTitle(), UiStrings.CashReceivedKey(),
                    data.CashReceived, data.CashReceivedDocuments, projectScope, amounts);
            }

            // When any of the three inventory figures is non-zero, all four buckets are added,
            // including ones that are zero.
            if (data.ItemsCostTotal != 0m || data.MaterialsLedgerAmount != 0m || data.InventoryCreditTotal != 0m)
            {
                result.Rows.Add(new StatementRow(StatementRowKind.Header, UiStrings.InventorySectionTitle(), 0)
                {
                    Key = UiStrings.InventorySectionKey()
                });

                result.Rows.Add(Bucket(UiStrings.ItemsCostKey(), UiStrings.ItemsCostTitle(), data.ItemsCostTotal));
                result.Rows.Add(Bucket(UiStrings.MaterialsLedgerKey(), UiStrings.MaterialsLedgerTitle(), data.MaterialsLedgerAmount));
                result.Rows.Add(Bucket(UiStrings.InventoryCreditKey(), UiStrings.InventoryCreditTitle(), data.InventoryCreditTotal));
                var recon = Bucket(UiStrings.ReconciliationKey(), UiStrings.ReconciliationTitle(), data.ReconciliationDifference);
                // The reconciliation difference is shown as a total row, not a plain item.
                recon.Kind = StatementRowKind.Total;
                result.Rows.Add(recon);

                // Inventory print rows have no document count, percent or retention, so those
                // columns get DBNull and the quantity column an empty string.
                printTable.Rows.Add(UiStrings.ItemsCostPrintTitle(), DBNull.Value, string.Empty,
                    data.ItemsCostTotal, DBNull.Value, DBNull.Value, UiStrings.InventoryBasis(), UiStrings.SectionPrintKind());
                printTable.Rows.Add(UiStrings.MaterialsLedgerPrintTitle(), DBNull.Value, string.Empty,
                    data.MaterialsLedgerAmount, DBNull.Value, DBNull.Value, UiStrings.InventoryBasis(), UiStrings.SectionPrintKind());
                printTable.Rows.Add(UiStrings.InventoryCreditPrintTitle(), DBNull.Value, string.Empty,
                    data.InventoryCreditTotal, DBNull.Value, DBNull.Value, UiStrings.InventoryBasis(), UiStrings.SectionPrintKind());
                printTable.Rows.Add(UiStrings.ReconciliationTitle(), DBNull.Value, string.Empty,
                    data.ReconciliationDifference, DBNull.Value, DBNull.Value, UiStrings.InventoryBasis(), UiStrings.TotalField());

                // The warning threshold is half a unit. A difference of 0.49 passes silently,
                // while 0.5 or -0.5 raises a warning that quotes items, materials and difference.
                if (Math.Abs(data.ReconciliationDifference) >= 0.5m)
                {
                    validations.Add(new ReportValidationMessage(
                        ReportValidationStatus.Warning,
                        UiStrings.ReconciliationWarningTitle(),
                        UiStrings.ReconciliationWarningItems() + ProjectInsightsDataService.FormatMoneySigned(data.ItemsCostTotal)
                        + UiStrings.ReconciliationWarningMaterials() + ProjectInsightsDataService.FormatMoneySigned(data.MaterialsLedgerAmount)
                        + UiStrings.ReconciliationWarningDifference() + ProjectInsightsDataService.FormatMoneySigned(data.ReconciliationDifference)
                        + UiStrings.ReconciliationWarningSuffix()));
                }
            }

            // The grand and ledger summaries are built only when some row exists. They go into
            // Summaries, not Rows, so they stay apart from the sections and HasData ignores them.
            if (result.Rows.Count > 0)
            {
                var grand = new StatementRow(StatementRowKind.Grand, UiStrings.ActualTotalCaption(), 0)
                {
                    Key = UiStrings.GrandTotalKey()
                };
                // The document count sums spend kinds only, so cash documents are not counted.
                // Percent is 100 when the total is non-zero and 0 otherwise.
                grand.Set(KeyDocs, data.Kinds.Sum(k => k.DocumentCount))
                    .Set(KeyAmount, total)
                    .Set(KeyPercent, total == 0m ? 0m : 100m);
                result.Summaries.Add(grand);
                printTable.Rows.Add(UiStrings.GrandTotalPrintLabel(), data.Kinds.Sum(k => k.DocumentCount), string.Empty,
                    total, total == 0m ? 0m : 100m, DBNull.Value, string.Empty, UiStrings.TotalField());
                amounts.Add(total);

                // When the service supplies a ledger figure, it is compared with the breakdown
                // total. For example, 10,000.00 against 10,000.40 is Ok, while against 10,001.00
                // it is Danger.
                if (data.LedgerCostIncurred.HasValue)
                {
                    var ledgerTotal = data.LedgerCostIncurred.Value;
                    var net = new StatementRow(StatementRowKind.Net, UiStrings.LedgerTotalCaption(), 0)
                    {
                        Key = UiStrings.LedgerTotalKey()
                    };
                    net.Set(KeyAmount, ledgerTotal);
                    result.Summaries.Add(net);

                    if (Math.Abs(ledgerTotal - total) >= 0.5m)
                    {
                        validations.Add(new ReportValidationMessage(
                            ReportValidationStatus.Danger,
                            UiStrings.ActualTotalCheckTitle(),
                            UiStrings.ActualMismatchPrefix() + ProjectInsightsDataService.FormatMoneySigned(total)
                            + UiStrings.ActualMismatchMiddle() + ProjectInsightsDataService.FormatMoneySigned(ledgerTotal)
                            + UiStrings.ActualMismatchSuffix()));
                    }
                    else
                    {
                        validations.Add(new ReportValidationMessage(
                            ReportValidationStatus.Ok,
                            UiStrings.ActualTotalCheckTitle(),
                            UiStrings.ActualMatchText()));
                    }
                }
            }

            // Each service note becomes an Info message under the notes title.
            foreach (var note in data.Notes)
            {
                validations.Add(new ReportValidationMessage(
                    ReportValidationStatus.Info, UiStrings.NotesTitle(), note));
            }

            // The overall status is the highest severity among all messages. With no messages the
            // shared Empty state is used.
            result.Validation = validations.Count == 0
                ? ReportValidationState.Empty
                : new ReportValidationState(validations.Max(v => v.Severity), validations, UiStrings.SpendReportTitle());
            result.PrintTable = printTable;
            result.Format = ReportAmountFormat.ForValues(amounts, null);
            return result;
        }

        /// <summary>
        /// Builds the quantity text. With text present it returns "text" or "text(reason)" using
        /// the configured brackets. Without text it returns the not-available text, followed by the
        /// bracketed reason when one exists.
        /// </summary>
        private static string QuantityTextWithRule(ProjectSpendKindRow kind)
        {
            if (!string.IsNullOrEmpty(kind.QuantityText))
            {
                return string.IsNullOrEmpty(kind.QuantityUnavailableReason)
                    ? kind.QuantityText
                    : kind.QuantityText + UiStrings.ParenOpen() + kind.QuantityUnavailableReason + UiStrings.ParenClose();
            }

            return UiStrings.NotAvailableText()
                   + (string.IsNullOrEmpty(kind.QuantityUnavailableReason)
                       ? string.Empty
                       : UiStrings.ParenOpen() + kind.QuantityUnavailableReason + UiStrings.ParenClose());
        }

        /// <summary>
        /// Builds a document row at level 1. Its key is the parent key, the colon suffix and the
        /// invariant id, which keeps documents unique within a section. The code falls back to the
        /// id when the document has no code, and only positive ids get a journal drill.
        /// </summary>
        private static StatementRow DocumentRow(string parentKey, ProjectSpendDocument document, bool projectScope)
        {
            var notes = projectScope
                ? document.CenterName + UiStrings.PayTypeSeparator() + document.Notes
                : document.Notes;
            var row = new StatementRow(StatementRowKind.Leaf, notes, 1) { ParentKey = parentKey };
            row.Key = parentKey + UiStrings.ColonSuffix() + document.RegHeadId.ToString(Inv);
            row.Code = string.IsNullOrWhiteSpace(document.RegHeadCode) ? document.RegHeadId.ToString(Inv) : document.RegHeadCode;
            row.Tag = document;
            row.Drill = document.RegHeadId > 0
                ? new JournalEntryDrill(document.RegHeadId, document.RegHeadCode)
                : null;
            row.Set(KeyDate, document.Date)
                .Set(KeyDocKind, document.DocKind)
                .Set(KeyQty, document.QuantityText ?? string.Empty)
                .Set(KeyAmount, document.Amount);
            return row;
        }

        /// <summary>
        /// Adds a cash section the same way as a kind section but with no percent and no retention.
        /// Its document count is the size of the documents list, and its document rows hang under
        /// the given key.
        /// </summary>
        private static void AddCashSection(ProjectSpendBreakdownData result, DataTable printTable, string title, string key,
            decimal amount, List<ProjectSpendDocument> documents, bool projectScope, List<decimal> amounts)
        {
            if (amount == 0m && documents.Count == 0)
            {
                return;
            }

            var section = new StatementRow(StatementRowKind.Section, title, 0) { Key = key, IsExpanded = false };
            section.Set(KeyDocs, documents.Count).Set(KeyAmount, amount).Set(KeyBasis, UiStrings.CashBasis());
            result.Rows.Add(section);
            amounts.Add(amount);
            printTable.Rows.Add(title, documents.Count, string.Empty, amount, DBNull.Value, DBNull.Value, UiStrings.CashPrintBasis(), UiStrings.SectionPrintKind());
            foreach (var document in documents)
            {
                result.Rows.Add(DocumentRow(key, document, projectScope));
            }
        }

        /// <summary>
        /// Inventory buckets are level-1 item rows under the inventory header key, carrying only an
        /// amount.
        /// </summary>
        private static StatementRow Bucket(string key, string title, decimal amount)
        {
            var row = new StatementRow(StatementRowKind.Item, title, 1) { Key = key, ParentKey = UiStrings.InventorySectionKey() };
            row.Set(KeyAmount, amount);
            return row;
        }

        /// <summary>
        /// Column order here fixes the positional values every printTable.Rows.Add call passes. The
        /// column names match the keys used by PrintColumns.
        /// </summary>
        private static DataTable CreatePrintTable()
        {
            return new DataTable(UiStrings.SpendPrintTableName())
            {
                Columns =
                {
                    { UiStrings.NameColumn(), typeof(string) },
                    { KeyDocs, typeof(int) },
                    { KeyQty, typeof(string) },
                    { KeyAmount, typeof(decimal) },
                    { KeyPercent, typeof(decimal) },
                    { KeyRetention, typeof(decimal) },
                    { KeyBasis, typeof(string) },
                    { UiStrings.PrintKindColumn(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Only Rows decide whether the report counts as having data; summaries exist only when
        /// Rows is non-empty anyway.
        /// </summary>
        protected override bool HasData(ProjectSpendBreakdownData result)
        {
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, ProjectSpendBreakdownData result)
        {
            // Permission is probed once with a sample journal drill (id 1). Without it, every
            // journal drill is removed before display, so the drill column below stays hidden.
            var canDrill = CanDrill(new JournalEntryDrill(1, string.Empty));
            foreach (var row in result.Rows)
            {
                if (row.Drill is JournalEntryDrill && !canDrill)
                {
                    row.Drill = null;
                }
            }

            _grid.AmountFormat = result.Format;
            // The drill column is shown only when at least one row still has a drill.
            _grid.ShowDrillColumn = result.Rows.Any(r => r.Drill != null);
            _grid.SetColumns(BuildColumns());
            // Summaries are passed only when there are rows; otherwise null is passed, so no
            // totals appear on an empty grid.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);

            var sinceStart = query.Toggle(KeySinceStart, true);
            var chips = query.BuildChips(null, sinceStart).ToList();
            if (sinceStart)
            {
                chips.Add(new ReportChip(
                    UiStrings.SinceStartChipKey(), UiStrings.SinceStartChipCaption(), UiStrings.SinceStartLabel(), ReportChipTone.Info,
                    UiStrings.SinceStartChipTooltip()));
            }

            // The project-count chip appears only when more than one project contributed to the
            // data.
            if (result.Data != null && result.Data.ProjectCount > 1)
            {
                chips.Add(new ReportChip(
                    UiStrings.ProjectsChipKey(), UiStrings.ProjectsChipCaption(),
                    result.Data.ProjectCount.ToString(Inv), ReportChipTone.Info,
                    UiStrings.ProjectsChipTooltip()));
            }

            SetChips(chips);
            Shell.SetValidation(result.Validation ?? ReportValidationState.Empty);
            // The title combines the menu title with the chosen project name, or the all-projects
            // text when none is chosen.
            SetDynamicTitle(UiStrings.SpendMenuTitle() + ProjectTitlePart(query));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(CreatePrintReport, null);
        }

        /// <summary>
        /// The base request may be null. When it exists, output defaults to the analytical template
        /// in landscape.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        private static string ProjectTitlePart(ReportQuery query)
        {
            var name = query != null ? query.Choice(UiStrings.ProjectChoiceKey(), string.Empty) : string.Empty;
            return string.IsNullOrWhiteSpace(name) ? UiStrings.AllProjectsText() : name;
        }

        /// <summary>
        /// Basis has no fixed width and fills the remaining space through its star weight. It is
        /// excluded from grid printing, but PrintColumns still prints it from the print table.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            return new[]
            {
                ReportColumnDefinition.Date(KeyDate, UiStrings.DateHeader(), 96),
                new ReportColumnDefinition(KeyDocKind, UiStrings.DocKindHeader(), ReportColumnKind.Text) { Width = 110, MinWidth = 90, PrintWeight = 0.8f },
                ReportColumnDefinition.Integer(KeyDocs, UiStrings.DocumentCountHeader(), 92),
                new ReportColumnDefinition(KeyQty, UiStrings.QuantityHeader(), ReportColumnKind.Text) { Width = 190, MinWidth = 140, PrintWeight = 1.2f },
                ReportColumnDefinition.Amount(KeyAmount, UiStrings.AmountHeader(), null, 140),
                ReportColumnDefinition.Percent(KeyPercent, MessageTexts.PercentHeader(), null, 110),
                ReportColumnDefinition.Amount(KeyRetention, UiStrings.RetentionHeader(), null, 132),
                new ReportColumnDefinition(KeyBasis, UiStrings.BasisHeader(), ReportColumnKind.Text)
                {
                    Width = 0,
                    StarWeight = 1,
                    MinWidth = 160,
                    PrintWeight = 1.6f,
                    Printable = false
                }
            };
        }

        /// <summary>
        /// The width fractions add up to exactly 1.00 (0.17+0.08+0.17+0.13+0.07+0.12+0.26). The
        /// print kind column of the table is not listed here.
        /// </summary>
        private static List<ProjectReportsPrintExportService.PrintColumn> PrintColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(UiStrings.NameColumn(), UiStrings.TitleHeader(), 0.17f, false),
                ProjectReportFactory.CreateColumn(KeyDocs, UiStrings.DocumentCountHeader(), 0.08f, false),
                ProjectReportFactory.CreateColumn(KeyQty, UiStrings.QuantityHeader(), 0.17f, false),
                ProjectReportFactory.CreateColumn(KeyAmount, UiStrings.AmountHeader(), 0.13f, true),
                ProjectReportFactory.CreateColumn(KeyPercent, UiStrings.PercentPrintHeader(), 0.07f, false),
                ProjectReportFactory.CreateColumn(KeyRetention, UiStrings.RetentionHeader(), 0.12f, true),
                ProjectReportFactory.CreateColumn(KeyBasis, UiStrings.BasisHeader(), 0.26f, false)
            };
        }

        private void OnDrill(StatementRow row)
        {
            OpenDrill(row.Drill);
        }

        /// <summary>
        /// Needs the payload from LoadData and the query. Without either it throws with the no-data
        /// message. With since-start on, both date arguments are DateTo; otherwise they are
        /// DateFrom and DateTo.
        /// </summary>
        private static XtraReport CreatePrintReport(ReportOutputRequest request, ReportPrintSettings settings)
        {
            var result = request.Payload as ProjectSpendBreakdownData;
            var query = request.Query;
            if (result == null || query == null)
            {
                throw new InvalidOperationException(MessageTexts.NoReportData());
            }

            var sinceStart = query.Toggle(KeySinceStart, true);
            return ProjectReportFactory.CreateReport(result.PrintTable, UiStrings.SpendReportTitle(), ProjectLookupFilter.ReadSelectedName(query),
                sinceStart ? query.DateTo.Date : query.DateFrom.Date, query.DateTo.Date, PrintColumns(), settings, MessageTexts.NoReportData());
        }
    }
}
