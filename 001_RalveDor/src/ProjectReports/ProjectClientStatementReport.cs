/*
 * Builds a client statement for one selected project as of a chosen date. Filters choose a fiscal
 * year, an as-of date and the project. LoadData asks ProjectInsightsDataService for the statement
 * and turns each statement row into both a grid StatementRow and a matching row in a print
 * DataTable. ApplyResult then pushes the rows, summaries, chips, info card and validation warnings
 * onto the surface. The same column keys are used by StatementRow.Set, CreatePrintTable,
 * GetColumns and GetPrintColumns, so renaming a key in one place means renaming it in all of them.
 * Printing uses a static builder that reads only the StatementPrintModel carried in the output
 * request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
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
    /// Report surface whose load result is a StatementPrintModel; the protected overrides below are
    /// the hooks the base class calls.
    /// </summary>
    internal sealed class ProjectClientStatementReport
        : ReportSurfaceBase<StatementPrintModel>
    {
        private const string ReportCode = "RptProjectClientStatement";

        private const string KeyDate = "Date";

        private const string KeyKind = "Kind";

        private const string KeyGross = "Gross";

        private const string KeyCumulative = "Cumulative";

        private const string KeyRetention = "Retention";

        private const string KeyRecovery = "Recovery";

        private const string KeyNet = "Net";

        private const string KeyCollected = "Collected";

        private const string KeyAdvance = "Advance";

        private const string KeyReleased = "Released";

        private const string KeyBalance = "Balance";

        private StatementGrid _grid;

        private WrapPanel _info;

        private Border _infoCard;

        /// <summary>
        /// One project filter instance serves the filter bar, saved-state restore, validation and
        /// RequestCenterLoad. The id it selects is read back from the query through the static
        /// ReadSelectedId.
        /// </summary>
        private readonly ProjectLookupFilter _project = new ProjectLookupFilter(UiStrings.aXq(), UiStrings.eVO());

        /// <summary>
        /// Invariant culture, so sequence numbers, dates and percentages formatted here do not
        /// follow the user's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Texts the base surface shows instead of data: idle, no data, no-data hint and load
        /// failure.
        /// </summary>
        protected override string IdleTitle
        {
            get
            {
                return UiStrings.Jdn();
            }
        }

        protected override string NoDataTitle
        {
            get
            {
                return UiStrings.JdO();
            }
        }

        protected override string NoDataHint
        {
            get
            {
                return UiStrings.Jdo();
            }
        }

        protected override string LoadFailedMessage
        {
            get
            {
                return UiStrings.JdP();
            }
        }

        public ProjectClientStatementReport(MelroliaReportHost melroliaReportHost, ReportPermissions reportPermissions)
            : base(melroliaReportHost, reportPermissions, UiStrings.afQ(), UiStrings.afq())
        {
        }

        protected override void ConfigureFilters(ReportFilterBar reportFilterBar)
        {
            // Offers a fiscal year plus a single as-of date. LoadData uses only DateTo.Date, so
            // any time of day is dropped.
            reportFilterBar.UseFiscalYear(UiStrings.HJ()).UseDateRange(ReportDateMode.AsOf);
            _project.AttachToFilterBar(reportFilterBar);
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Restores the project filter's saved choice once the filter bar is ready, passing the
            // surface's LifetimeToken.
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // A failure reported by the project filter itself is returned first, ahead of the id
            // check below.
            string result = _project.GetFailureMessage();
            if (result != null)
            {
                return result;
            }
            // An id of zero or less counts as no project chosen. A null return means the query
            // passed both checks.
            if (ProjectLookupFilter.ReadSelectedId(query) <= 0)
            {
                return UiStrings.Jdp();
            }
            return null;
        }

        /// <summary>
        /// This is async void, so no caller can observe its task and every exception must be
        /// handled here. Cancellation is ignored; any other exception goes to DaqiqUiGuard with the
        /// Ui category and Error severity.
        /// </summary>
        internal async void RequestCenterLoad(int centerId)
        {
            try
            {
                // A load starts only if the surface is still open, the id is positive and the
                // filter accepted the id. If SelectById returns false, nothing is loaded.
                if (!base.IsClosed && centerId > 0 && _project.SelectById(centerId))
                {
                    await RequestLoadAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                global::RalveDor.Classes.DaqiqUiGuard.Report(exception, MessageTexts.amX(), UiStrings.afQ(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        protected override UIElement BuildContent()
        {
            // Two rows: an auto-height info card on top, and a star row that gives the grid all
            // remaining height.
            Grid grid = new Grid
            {
                RowDefinitions = 
                {
                    new RowDefinition
                    {
                        Height = GridLength.Auto
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(1.0, GridUnitType.Star)
                    }
                }
            };
            _info = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            // The card starts collapsed; FillInfoCard makes it visible only when the statement has
            // figures.
            _infoCard = new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(10.0),
                Padding = new Thickness(14.0, 10.0, 14.0, 8.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                Child = _info,
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(_infoCard, 0);
            grid.Children.Add(_infoCard);
            // Sorting is off so rows stay in the order LoadData added them, which is the order the
            // cumulative and balance columns are read in.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.eml(),
                CodeWidth = 118.0,
                CaptionHeader = UiStrings.wd(),
                CaptionMinWidth = 240.0
            };
            // The handler is attached once, here. It opens whatever Drill a row still holds after
            // ApplyResult has stripped disallowed drills.
            _grid.DrillRequested += OnDrillRequested;
            Grid.SetRow(_grid, 1);
            grid.Children.Add(_grid);
            PrimaryGrid = _grid;
            return grid;
        }

        protected override StatementPrintModel LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            StatementPrintModel documentResult = new StatementPrintModel();
            int centerId = ProjectLookupFilter.ReadSelectedId(query);
            // The data service call takes no cancellation token, so cancellation is checked right
            // after it returns and before any rows are built.
            ProjectClientStatement projectClientStatement = new ProjectInsightsDataService().LoadClientStatement(centerId, query.DateTo.Date);
            cancellationToken.ThrowIfCancellationRequested();
            documentResult.Data = projectClientStatement;
            // With no figures, the model carries only Data. HasData then returns false, and
            // CreateStatementReport would throw for this model.
            if (projectClientStatement.Figures == null)
            {
                return documentResult;
            }
            DataTable dataTable = CreatePrintTable();
            List<decimal> amounts = new List<decimal>();
            List<ReportValidationMessage> messages = new List<ReportValidationMessage>();
            foreach (ProjectClientStatementRow row in projectClientStatement.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The caption is the row's Notes, or its Kind when Notes is blank. The code is
                // "Seq, separator, RegHeadCode" when Seq is positive (Seq 3 with code X gives 3,
                // separator, X) and just RegHeadCode otherwise. Rows with RegHeadId of 0 or less
                // get no drill.
                StatementRow statementRow = new StatementRow(StatementRowKind.Leaf, string.IsNullOrWhiteSpace(row.Notes) ? row.Kind : row.Notes, 0)
                {
                    Key = UiStrings.byt() + row.RegHeadId.ToString(Inv),
                    Code = ((row.Seq > 0) ? (row.Seq.ToString(Inv) + UiStrings.ArabicWordsSeparator() + row.RegHeadCode) : row.RegHeadCode),
                    Tag = row,
                    Drill = ((row.RegHeadId > 0) ? new JournalEntryDrill(row.RegHeadId, row.RegHeadCode) : null)
                };
                // Values are stored under the same keys that GetColumns declares, so each value
                // lands in its grid column. Balance stays nullable.
                statementRow.Set(UiStrings.aXA(), row.Date).Set(UiStrings.dHb(), row.Kind).Set(UiStrings.JdQ(), row.Gross)
                    .Set(UiStrings.Jdq(), row.CumulativeGross)
                    .Set(UiStrings.BUF(), row.RetentionHeld)
                    .Set(UiStrings.JdR(), row.AdvanceRecovered)
                    .Set(UiStrings.cJo(), row.NetBilled)
                    .Set(UiStrings.Jdr(), row.Collected)
                    .Set(UiStrings.JdS(), row.AdvanceReceived)
                    .Set(UiStrings.Jds(), row.RetentionReleased)
                    .Set(UiStrings.ad(), row.Balance);
                documentResult.Rows.Add(statementRow);
                // Only non-null amounts are collected; at the end they decide the amount format.
                AddValues(amounts, row.Gross, row.CumulativeGross, row.RetentionHeld, row.AdvanceRecovered, row.NetBilled, row.Collected, row.AdvanceReceived, row.RetentionReleased, row.Balance);
                // These values are positional and must follow CreatePrintTable's column order: Seq
                // or DBNull, date, code, kind, caption, nine amounts, and a closing marker text.
                // Null amounts become DBNull.
                dataTable.Rows.Add(row.Seq > 0 ? ((object)row.Seq) : ((object)DBNull.Value), row.Date, row.RegHeadCode, row.Kind, statementRow.Caption, ToDbValue(row.Gross), ToDbValue(row.CumulativeGross), ToDbValue(row.RetentionHeld), ToDbValue(row.AdvanceRecovered), ToDbValue(row.NetBilled), ToDbValue(row.Collected), ToDbValue(row.AdvanceReceived), ToDbValue(row.RetentionReleased), row.Balance.HasValue ? ((object)row.Balance.Value) : ((object)DBNull.Value), UiStrings.WU());
            }
            // The summary rows and the print total row exist only when at least one statement row
            // was added.
            if (documentResult.Rows.Count > 0)
            {
                StatementRow grandRow = new StatementRow(StatementRowKind.Grand, UiStrings.ItemCodeHeader(), 0)
                {
                    Key = UiStrings.gXY()
                };
                // The gross total is CertificatesGross plus InvoicesNet; for example, 250000 plus
                // 50000 gives 300000. The cumulative and balance columns are left unset in this
                // row.
                grandRow.Set(UiStrings.JdQ(), projectClientStatement.CertificatesGross + projectClientStatement.InvoicesNet).Set(UiStrings.BUF(), projectClientStatement.RetentionHeld)
                    .Set(UiStrings.JdR(), projectClientStatement.AdvancesRecovered)
                    .Set(UiStrings.cJo(), projectClientStatement.NetBilled)
                    .Set(UiStrings.Jdr(), projectClientStatement.Collected)
                    .Set(UiStrings.JdS(), projectClientStatement.AdvancesReceived)
                    .Set(UiStrings.Jds(), projectClientStatement.RetentionReleased);
                documentResult.Summaries.Add(grandRow);
                // When BalanceDue is known, the net row shows it in the balance column. Otherwise
                // the row takes a different caption and puts BalanceUnavailableReason in the kind
                // column instead.
                StatementRow netRow = new StatementRow(StatementRowKind.Net, projectClientStatement.BalanceDue.HasValue ? UiStrings.cxJ() : UiStrings.JdT(), 0)
                {
                    Key = UiStrings.Jdt()
                };
                if (projectClientStatement.BalanceDue.HasValue)
                {
                    netRow.Set(UiStrings.ad(), projectClientStatement.BalanceDue.Value);
                }
                else
                {
                    netRow.Set(UiStrings.dHb(), projectClientStatement.BalanceUnavailableReason);
                }
                documentResult.Summaries.Add(netRow);
                // This print total row follows the same positional layout. Cumulative is DBNull,
                // balance is DBNull when unavailable, and the last column holds TotalField instead
                // of the per-row marker.
                dataTable.Rows.Add(DBNull.Value, DBNull.Value, string.Empty, string.Empty, UiStrings.ItemCodeHeader(), projectClientStatement.CertificatesGross + projectClientStatement.InvoicesNet, DBNull.Value, projectClientStatement.RetentionHeld, projectClientStatement.AdvancesRecovered, projectClientStatement.NetBilled, projectClientStatement.Collected, projectClientStatement.AdvancesReceived, projectClientStatement.RetentionReleased, projectClientStatement.BalanceDue.HasValue ? ((object)projectClientStatement.BalanceDue.Value) : ((object)DBNull.Value), UiStrings.TotalField());
                // The format inputs here include CertificatesGross alone, not the gross total
                // shown in the grand row.
                AddValues(amounts, projectClientStatement.CertificatesGross, projectClientStatement.NetBilled, projectClientStatement.Collected, projectClientStatement.AdvancesReceived, projectClientStatement.BalanceDue);
            }
            // This warning is added whenever BalanceDue is missing, even if no rows were loaded.
            if (!projectClientStatement.BalanceDue.HasValue)
            {
                messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, UiStrings.JdU(), UiStrings.Jdu() + projectClientStatement.BalanceUnavailableReason + UiStrings.El()));
            }
            foreach (string note in projectClientStatement.Notes)
            {
                // A note equal to the unavailable reason plus the El() suffix is skipped, because
                // the warning above already carries that text. The comparison is ordinal and
                // treats a null reason as empty; for example, reason R skips a note reading R
                // followed by El().
                if (!string.Equals(note, (projectClientStatement.BalanceUnavailableReason ?? string.Empty) + UiStrings.El(), StringComparison.Ordinal))
                {
                    messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, UiStrings.JdV(), note));
                }
            }
            // Every message added above is a Warning, so Max yields Warning; with no messages, the
            // state is Empty.
            documentResult.Validation = ((messages.Count == 0) ? ReportValidationState.Empty : new ReportValidationState(messages.Max((ReportValidationMessage reportValidationMessage) => reportValidationMessage.Severity), messages, UiStrings.afq()));
            documentResult.PrintTable = dataTable;
            // The amount format is derived from every non-null amount gathered from both the rows
            // and the summaries.
            documentResult.Format = ReportAmountFormat.ForValues(amounts, null);
            return documentResult;
        }

        /// <summary>
        /// Appends each non-null value and skips nulls; for example, (5, null, 7) appends 5 and 7.
        /// </summary>
        private static void AddValues(List<decimal> target, params decimal?[] values)
        {
            foreach (decimal? value in values)
            {
                if (value.HasValue)
                {
                    target.Add(value.Value);
                }
            }
        }

        /// <summary>
        /// DataTable cells need DBNull rather than a null reference for missing values.
        /// </summary>
        private static object ToDbValue(decimal? value)
        {
            if (!value.HasValue)
            {
                return DBNull.Value;
            }
            return value.Value;
        }

        /// <summary>
        /// The column order is a positional contract with both dataTable.Rows.Add calls in
        /// LoadData. The int sequence column receives DBNull when Seq is 0.
        /// </summary>
        private static DataTable CreatePrintTable()
        {
            return new DataTable(UiStrings.Jdv())
            {
                Columns = 
                {
                    { UiStrings.CnC(), typeof(int) },
                    { UiStrings.aXA(), typeof(DateTime) },
                    { UiStrings.JdL(), typeof(string) },
                    { UiStrings.dHb(), typeof(string) },
                    { UiStrings.HA(), typeof(string) },
                    { UiStrings.JdQ(), typeof(decimal) },
                    { UiStrings.Jdq(), typeof(decimal) },
                    { UiStrings.BUF(), typeof(decimal) },
                    { UiStrings.JdR(), typeof(decimal) },
                    { UiStrings.cJo(), typeof(decimal) },
                    { UiStrings.Jdr(), typeof(decimal) },
                    { UiStrings.JdS(), typeof(decimal) },
                    { UiStrings.Jds(), typeof(decimal) },
                    { UiStrings.ad(), typeof(decimal) },
                    { UiStrings.cTz(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Data counts as present only when figures were returned and at least one statement row
        /// exists.
        /// </summary>
        protected override bool HasData(StatementPrintModel result)
        {
            if (result != null && result.Data != null && result.Data.Figures != null)
            {
                return result.Rows.Count > 0;
            }
            return false;
        }

        protected override void ApplyResult(ReportQuery query, StatementPrintModel result)
        {
            // Journal drill permission is probed once with a placeholder drill (id 1, empty code),
            // and the answer is applied to every journal drill row.
            bool canDrillJournal = CanDrill(new JournalEntryDrill(1, string.Empty));
            foreach (StatementRow item in result.Rows)
            {
                if (item.Drill is JournalEntryDrill && !canDrillJournal)
                {
                    item.Drill = null;
                }
            }
            _grid.AmountFormat = result.Format;
            // The drill column is shown only if at least one row still holds a drill after
            // stripping.
            _grid.ShowDrillColumn = result.Rows.Any((StatementRow statementRow) => statementRow.Drill != null);
            _grid.SetColumns(GetColumns());
            // Summaries are passed only when there are rows, matching how LoadData builds them.
            _grid.SetRows(result.Rows, (result.Rows.Count > 0) ? result.Summaries : null);
            FillInfoCard(result.Data, query.DateTo.Date);
            List<ReportChip> chips = query.BuildChips(null).ToList();
            ProjectLedgerFigures figures = result.Data.Figures;
            if (figures != null)
            {
                // Customer and completion chips are added only when figures exist; completion uses
                // the same percent format as the info card.
                chips.Add(new ReportChip(UiStrings.tH(), UiStrings.cxk(), string.IsNullOrWhiteSpace(figures.CustomerName) ? UiStrings.FR() : figures.CustomerName, ReportChipTone.Info));
                chips.Add(new ReportChip(UiStrings.egP(), UiStrings.eVE(), figures.CompletionPercent.ToString(UiStrings.Ku(), Inv) + UiStrings.lh(), ReportChipTone.Neutral));
            }
            SetChips(chips);
            // A missing validation state falls back to Empty so earlier warnings are cleared.
            base.Shell.SetValidation(result.Validation ?? ReportValidationState.Empty);
            SetDynamicTitle(UiStrings.JdW() + GetProjectCaption(query));
        }

        private void FillInfoCard(ProjectClientStatement statement, DateTime asOf)
        {
            // Entries are cleared first so repeated loads do not pile up in the card.
            _info.Children.Clear();
            ProjectLedgerFigures figures = statement?.Figures;
            if (figures == null)
            {
                _infoCard.Visibility = Visibility.Collapsed;
                return;
            }
            AddInfo(UiStrings.aXq(), figures.Caption);
            AddInfo(UiStrings.cxk(), string.IsNullOrWhiteSpace(figures.CustomerName) ? UiStrings.Jdw() : figures.CustomerName);
            AddInfo(UiStrings.bUB(), string.IsNullOrWhiteSpace(figures.ContractNo) ? UiStrings.li() : figures.ContractNo);
            AddInfo(UiStrings.cxa(), statement.ContractTypeText + (string.IsNullOrEmpty(statement.PricingText) ? string.Empty : (UiStrings.PayTypeSeparator() + statement.PricingText)));
            // The contract value is shown only when it is positive; otherwise a placeholder text
            // is shown.
            AddInfo(UiStrings.bUb(), (figures.ContractValue > decimal.Zero) ? ProjectInsightsDataService.FormatMoneySigned(figures.ContractValue) : UiStrings.qn());
            if (statement.ContractDate.HasValue)
            {
                AddInfo(UiStrings.cxB(), statement.ContractDate.Value.ToString(UiStrings.gv(), Inv));
            }
            AddInfo(UiStrings.ctD(), figures.StartDate.HasValue ? figures.StartDate.Value.ToString(UiStrings.gv(), Inv) : UiStrings.li());
            AddInfo(UiStrings.cxb(), figures.EndDate.HasValue ? figures.EndDate.Value.ToString(UiStrings.gv(), Inv) : UiStrings.li());
            if (statement.ContractRetentionPercent.HasValue)
            {
                AddInfo(UiStrings.cxC(), statement.ContractRetentionPercent.Value.ToString(UiStrings.Ku(), Inv) + UiStrings.lh());
            }
            if (statement.ContractAdvanceRecoveryPercent.HasValue)
            {
                AddInfo(UiStrings.cxc(), statement.ContractAdvanceRecoveryPercent.Value.ToString(UiStrings.Ku(), Inv) + UiStrings.lh());
            }
            AddInfo(UiStrings.bUc(), figures.CompletionPercent.ToString(UiStrings.Ku(), Inv) + UiStrings.lh());
            // The label carries the as-of date, and the value is CertificatesGross plus
            // InvoicesNet.
            AddInfo(UiStrings.JdX() + asOf.ToString(UiStrings.gv(), Inv), ProjectInsightsDataService.FormatMoneySigned(statement.CertificatesGross + statement.InvoicesNet));
            // The remaining amount is contract value minus billed; for example, 1000000 minus
            // 400000 shows 600000. It is only computed when the contract value is positive.
            AddInfo(UiStrings.cxE(), (figures.ContractValue > decimal.Zero) ? ProjectInsightsDataService.FormatMoneySigned(figures.ContractValue - (statement.CertificatesGross + statement.InvoicesNet)) : UiStrings.cxe());
            AddInfo(UiStrings.cxG(), ProjectInsightsDataService.FormatMoneySigned(statement.RetentionOutstanding));
            AddInfo(UiStrings.cxh(), ProjectInsightsDataService.FormatMoneySigned(statement.AdvancesOutstanding));
            // The balance entry is emphasised. When BalanceDue is missing, the reason is shown
            // between two fixed texts instead.
            AddInfo(UiStrings.cxJ(), statement.BalanceDue.HasValue ? ProjectInsightsDataService.FormatMoneySigned(statement.BalanceDue.Value) : (UiStrings.cxj() + statement.BalanceUnavailableReason + UiStrings.EU()), emphasised: true);
            _infoCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Adds one TextBlock to the wrap panel with two runs: a muted label plus separator, then
        /// the value, in bold primary colour when emphasised and semibold otherwise.
        /// </summary>
        private void AddInfo(string label, string value, bool emphasised = false)
        {
            TextBlock val = new TextBlock
            {
                FontSize = 12.5,
                Margin = new Thickness(0.0, 0.0, 20.0, 4.0),
                Foreground = ReportBrushes.Text,
                FontFamily = ReportGlyphs.UiFont
            };
            val.Inlines.Add(new Run(label + UiStrings.KC())
            {
                Foreground = ReportBrushes.Muted
            });
            val.Inlines.Add(new Run(value)
            {
                FontWeight = (emphasised ? FontWeights.Bold : FontWeights.SemiBold),
                Foreground = (emphasised ? ReportBrushes.PrimaryDark : ReportBrushes.Text)
            });
            _info.Children.Add(val);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // The builder delegates to a static method, so printing uses only the request's
            // Payload and Query and no surface fields.
            return new DelegateReportPrintBuilder((ReportOutputRequest request, ReportPrintSettings settings) => CreateStatementReport(request, settings));
        }

        private static XtraReport CreateStatementReport(ReportOutputRequest reportOutputRequest, ReportPrintSettings reportPrintSettings)
        {
            // The cast yields null when the payload is not a StatementPrintModel, and that case
            // fails the check below.
            StatementPrintModel documentResult = reportOutputRequest.Payload as StatementPrintModel;
            ReportQuery reportQuery = reportOutputRequest.Query;
            if (documentResult == null || reportQuery == null || documentResult.Data == null || documentResult.Data.Figures == null)
            {
                throw new InvalidOperationException(MessageTexts.amb());
            }
            // PrintTable is null when figures were missing and has zero rows when the statement
            // had no rows; both cases throw the same message as above.
            if (documentResult.PrintTable == null || documentResult.PrintTable.Rows.Count == 0)
            {
                throw new InvalidOperationException(MessageTexts.amb());
            }
            return new ProjectReportsPrintExportService().CreateClientStatementReport(documentResult.Data, documentResult.PrintTable, reportQuery.DateTo.Date, GetPrintColumns(), ProjectReportFactory.ToReportTemplate(reportPrintSettings.Template));
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // A null request from the base is passed through unchanged.
            ReportOutputRequest reportOutputRequest = base.BuildOutputRequest(action);
            if (reportOutputRequest != null)
            {
                reportOutputRequest.DefaultTemplate = MelroliaPrintTemplate.Official;
                reportOutputRequest.PreferLandscape = true;
            }
            return reportOutputRequest;
        }

        private static string GetProjectCaption(ReportQuery query)
        {
            // A null query or a blank project choice falls back to the default caption.
            string projectCaption = query?.Choice(UiStrings.JCg(), string.Empty) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(projectCaption))
            {
                return projectCaption;
            }
            return UiStrings.DkB();
        }

        /// <summary>
        /// A lazy iterator that yields a fresh sequence on each call. Its eleven keys match the
        /// keys used in the StatementRow.Set calls in LoadData.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> GetColumns()
        {
            yield return ReportColumnDefinition.Date(UiStrings.aXA(), UiStrings.wf(), 96.0);
            yield return new ReportColumnDefinition(UiStrings.dHb(), UiStrings.bLN(), ReportColumnKind.Text)
            {
                Width = 130.0,
                MinWidth = 96.0,
                PrintWeight = 0.9f
            };
            yield return ReportColumnDefinition.Amount(UiStrings.JdQ(), UiStrings.Jdx(), MessageTexts.amY(), 128.0);
            yield return ReportColumnDefinition.Amount(UiStrings.Jdq(), MessageTexts.amy(), MessageTexts.amY(), 128.0);
            yield return ReportColumnDefinition.Amount(UiStrings.BUF(), UiStrings.JdY(), MessageTexts.amY(), 112.0);
            yield return ReportColumnDefinition.Amount(UiStrings.JdR(), UiStrings.Jdy(), MessageTexts.amY(), 112.0);
            yield return ReportColumnDefinition.Amount(UiStrings.cJo(), UiStrings.JdZ(), MessageTexts.amY(), 128.0);
            yield return ReportColumnDefinition.Amount(UiStrings.Jdr(), UiStrings.cyX(), UiStrings.bsm(), 128.0);
            yield return ReportColumnDefinition.Amount(UiStrings.JdS(), UiStrings.aOY(), UiStrings.bsm(), 112.0);
            yield return ReportColumnDefinition.Amount(UiStrings.Jds(), MessageTexts.amZ(), UiStrings.bsm(), 112.0);
            yield return new ReportColumnDefinition(UiStrings.ad(), UiStrings.Egc(), ReportColumnKind.Amount)
            {
                Width = 136.0
            };
        }

        /// <summary>
        /// Twelve print columns with relative widths. The print table's cumulative, released and
        /// marker columns have no entry here.
        /// </summary>
        private static List<ProjectReportsPrintExportService.PrintColumn> GetPrintColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(UiStrings.CnC(), UiStrings.NoHeader(), 0.04f, numeric: false),
                ProjectReportFactory.CreateColumn(UiStrings.aXA(), UiStrings.wf(), 0.08f, numeric: false),
                ProjectReportFactory.CreateColumn(UiStrings.JdL(), UiStrings.eml(), 0.08f, numeric: false),
                ProjectReportFactory.CreateColumn(UiStrings.dHb(), UiStrings.bLN(), 0.09f, numeric: false),
                ProjectReportFactory.CreateColumn(UiStrings.HA(), UiStrings.wd(), 0.15f, numeric: false),
                ProjectReportFactory.CreateColumn(UiStrings.JdQ(), UiStrings.Jdx(), 0.09f),
                ProjectReportFactory.CreateColumn(UiStrings.BUF(), UiStrings.JdY(), 0.08f),
                ProjectReportFactory.CreateColumn(UiStrings.JdR(), UiStrings.Jdy(), 0.08f),
                ProjectReportFactory.CreateColumn(UiStrings.cJo(), UiStrings.JdZ(), 0.09f),
                ProjectReportFactory.CreateColumn(UiStrings.Jdr(), UiStrings.cyX(), 0.09f),
                ProjectReportFactory.CreateColumn(UiStrings.JdS(), UiStrings.aOY(), 0.07f),
                ProjectReportFactory.CreateColumn(UiStrings.ad(), UiStrings.Egc(), 0.09f)
            };
        }

        private void OnDrillRequested(StatementRow row)
        {
            OpenDrill(row.Drill);
        }
    }
}
