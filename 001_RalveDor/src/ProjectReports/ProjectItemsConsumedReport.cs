/*
 * Builds a report of items consumed by projects, either as flat transactions or as sections with
 * their transactions beneath. ProjectInsightsDataService supplies the consumption rows for the
 * chosen project, item, category, date range and current-only toggle. LoadData turns those rows
 * into grid rows, a grand-total summary and a parallel print DataTable. ApplyResult then binds
 * that model to the grid built by BuildContent and adds chips and a title. The print builder later
 * renders the same PrintTable. Changing the mode choice reloads the report, because the mode
 * decides both the row shape and the grouping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using Messages;

namespace ProjectReports
{
    /// <summary>
    ///     تقرير المواد المصروفة للمشاريع — حركة استهلاك المواد في المشاريع بتفاصيل الصنف
    ///     والمستند والتكلفة ولفتة اليومية.
    /// </summary>
    internal sealed class ProjectItemsConsumedReport : ReportSurfaceBase<StatementData3>
    {
        private const string ReportCode = "RptProjectItemsConsumed";

        private const string KeySinceStart = "sinceStart";
        private const string KeyMode = "mode";
        private const string ModeDetail = "detail";
        private const string ModeByItem = "item";
        private const string ModeByCategory = "category";
        private const string ModeAcrossProjects = "projects";

        private const string KeyDate = "Date";
        private const string KeyProject = "Project";
        private const string KeyCategory = "Category";
        private const string KeyQty = "Qty";
        private const string KeyUnit = "Unit";
        private const string KeyUnitCost = "UnitCost";
        private const string KeyCost = "Cost";
        private const string KeyStore = "Store";
        private const string KeyDocKind = "DocKind";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private StatementGrid _grid;
        /// <summary>
        /// Project scope filter: it is attached in ConfigureFilters, restored in
        /// OnFiltersReadyAsync, checked first in ValidateQuery and driven directly by
        /// LoadForCenter.
        /// </summary>
        private readonly ProjectLookupFilter _project = new ProjectLookupFilter(UiStrings.aXq(), UiStrings.Eue());

        public ProjectItemsConsumedReport(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, UiStrings.afP(), UiStrings.afp())
        {
        }

        protected override string IdleTitle
        {
            get { return UiStrings.JdE(); }
        }

        protected override string NoDataTitle
        {
            get { return UiStrings.Jde(); }
        }

        protected override string NoDataHint
        {
            get { return UiStrings.JdF(); }
        }

        protected override string LoadFailedMessage
        {
            get { return UiStrings.Jdf(); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiStrings.HJ())
               .UseDateRange(ReportDateMode.Range, null);
            // The project lookup adds its own controls between the date range and the item
            // filters, so its position sets where it appears in the bar.
            _project.AttachToFilterBar(bar);
            bar.UseItem(UiStrings.aDq(), UiStrings.aXy())
               .UseItemCategory(UiStrings.iuK(), UiStrings.cVv());
            bar.AddToggle(UiStrings.JDI(), UiStrings.JDi(), false, UiStrings.JdG());
            // The four options are the modes compared by key in LoadData, ValidateQuery and
            // ApplyResult. The default is the second option's key, and that same key is used as
            // the fallback wherever the choice is read.
            bar.AddChoice(UiStrings.iwn(), UiStrings.bnT(), new[]
                {
                    ReportOptions.Item(UiStrings.clc(), UiStrings.DKu()),
                    ReportOptions.Item(UiStrings.bWd(), UiStrings.Jdg()),
                    ReportOptions.Item(UiStrings.JdH(), UiStrings.Jdh()),
                    ReportOptions.Item(UiStrings.hte(), UiStrings.JdI())
                }, UiStrings.bWd(), UiStrings.Jdi(), true);
            // The Changed handler is attached only after AddChoice has created the control.
            // ChoiceControl can return null, so the subscription is guarded.
            ReportSegmentedChoice modeChoice = bar.ChoiceControl(UiStrings.iwn());
            if (modeChoice != null)
                modeChoice.Changed += OnModeChanged;
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Restores the saved project selection once the filter bar is ready. The lifetime
            // token cancels the restore if the report closes first.
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // A project-scope failure wins over every other check, so its message is the one
            // shown.
            string scopeError = _project.GetFailureMessage();
            if (scopeError != null)
                return scopeError;

            // The mode that compares projects groups rows by project, so it needs one item to
            // compare. Without a selected item (id of zero or less) the query is rejected.
            if (string.Equals(query.Choice(UiStrings.iwn(), UiStrings.bWd()),
                              UiStrings.hte(), StringComparison.OrdinalIgnoreCase)
                && ReportQueryLookups.ItemUnitId(query) <= 0)
                return UiStrings.JdJ();

            return null;
        }

        /// <summary>
        /// Opens the report for a given project id. It is async void, so every failure must be
        /// handled here: cancellation is ignored and any other exception goes to DaqiqUiGuard
        /// instead of escaping to the UI thread.
        /// </summary>
        internal async void LoadForCenter(int centerId)
        {
            if (IsClosed || centerId <= 0) return;
            try
            {
                // If the id cannot be selected in the project lookup, nothing is loaded. This
                // avoids running the report against a stale or empty scope.
                if (!_project.SelectById(centerId)) return;
                await RequestLoadAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, MessageTexts.amX(), UiStrings.afP(), null,
                    DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        protected override UIElement BuildContent()
        {
            // The grid's own code and caption columns hold the document or group code and the item
            // or group name. CreateColumns therefore adds only the remaining fields.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = UiStrings.eml(),
                CodeWidth = 118,
                CaptionHeader = UiStrings.aDq(),
                CaptionMinWidth = 240
            };
            // Each row's Drill is set in CreateTransactionRow and may be cleared in ApplyResult.
            // Only rows that keep one can be drilled.
            _grid.DrillRequested += row => OpenDrill(row.Drill);
            // _grid is assigned here and used by ApplyResult, so BuildContent must run before any
            // result is applied.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override StatementData3 LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            StatementData3 model = new StatementData3();

            bool currentOnly = query.Toggle(UiStrings.JDI(), false);
            string mode = query.Choice(UiStrings.iwn(), UiStrings.bWd());
            bool acrossProjects = string.Equals(mode, UiStrings.hte(), StringComparison.OrdinalIgnoreCase);

            // Across projects, the project id is forced to 0 so that rows from every project come
            // back, even if the lookup still holds a selection.
            int projectId = acrossProjects ? 0 : ProjectLookupFilter.ReadSelectedId(query);
            List<ProjectItemConsumption> rows = new ProjectInsightsDataService().LoadItemConsumption(
                projectId, ReportQueryLookups.ItemUnitId(query), ReportQueryLookups.ItemCategoryId(query),
                query.DateFrom.Date, query.DateTo.Date, currentOnly);
            // The service call cannot be cancelled part-way, so cancellation is checked right
            // after it, before any rows are built.
            cancellationToken.ThrowIfCancellationRequested();

            DataTable print = CreatePrintTable();
            // Gathers every cost and quantity shown, plus section and grand totals.
            // ReportAmountFormat.ForValues then picks one number format that fits them all.
            List<decimal> values = new List<decimal>();
            model.Transactions = rows.Count;
            // Counts distinct project ids, not rows. Three transactions across two projects give
            // Transactions = 3 and Projects = 2; the projects chip uses the second number.
            model.Projects = rows.Select(delegate (ProjectItemConsumption x) { return x.CenterId; }).Distinct().Count();

            // العمود الاختياري «المشروع» يظهر حين يتعدد المشاريع في النتائج لا حين يكون واحداً.
            bool showProject = acrossProjects || projectId == 0;

            // The flat mode adds one leaf per transaction at depth 0 with no parent key, in the
            // order the service returned them.
            if (string.Equals(mode, UiStrings.clc(), StringComparison.OrdinalIgnoreCase))
            {
                foreach (ProjectItemConsumption row in rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    model.Rows.Add(CreateTransactionRow(row, null, 0, showProject, values));
                    AddTransactionToPrint(print, row);
                }
            }
            else
            {
                // The three delegates decide the grouping. keyOf makes the group key, captionOf
                // the section text and codeOf the section code. The grouping loop below is the
                // same for all modes.
                Func<ProjectItemConsumption, string> keyOf;
                Func<ProjectItemConsumption, string> captionOf;
                Func<ProjectItemConsumption, string> codeOf;
                if (acrossProjects)
                {
                    // Each key joins a per-mode prefix to the id. Ids of different kinds therefore
                    // never share a key, and transaction rows find their section through
                    // ParentKey.
                    keyOf = delegate (ProjectItemConsumption r) { return UiStrings.Ciu() + r.CenterId.ToString(Inv); };
                    captionOf = delegate (ProjectItemConsumption r) { return r.CenterName; };
                    codeOf = delegate (ProjectItemConsumption r) { return r.CenterCode; };
                }
                else if (string.Equals(mode, UiStrings.JdH(), StringComparison.OrdinalIgnoreCase))
                {
                    keyOf = delegate (ProjectItemConsumption r) { return UiStrings.CIM() + r.CategoryId.ToString(Inv); };
                    captionOf = delegate (ProjectItemConsumption r)
                    {
                        return string.IsNullOrWhiteSpace(r.CategoryName) ? UiStrings.JUN() : r.CategoryName;
                    };
                    // تصنيف الصنف لا رمز له — فلا عمود رمز في هذا المجمّع.
                    codeOf = delegate (ProjectItemConsumption r) { return string.Empty; };
                }
                else
                {
                    keyOf = delegate (ProjectItemConsumption r) { return UiStrings.Bay() + r.ItemId.ToString(Inv); };
                    captionOf = delegate (ProjectItemConsumption r) { return r.ItemName; };
                    codeOf = delegate (ProjectItemConsumption r) { return r.ItemCode; };
                }

                // Sections are ordered by the caption of their first row, using the current
                // culture's comparer, so the order follows the user's language rather than the
                // ids.
                foreach (IGrouping<string, ProjectItemConsumption> group in rows
                    .GroupBy(keyOf)
                    .OrderBy(delegate (IGrouping<string, ProjectItemConsumption> g)
                    {
                        return captionOf(g.First());
                    }, StringComparer.CurrentCulture))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ProjectItemConsumption first = group.First();
                    // A section's cost is the plain sum of its rows' TotalCost, whatever units
                    // they are in.
                    decimal cost = group.Sum(delegate (ProjectItemConsumption x) { return x.TotalCost; });
                    // Blank unit names are replaced by one shared placeholder before Distinct.
                    // Rows with empty and whitespace-only units therefore count as a single unit.
                    List<string> units = group.Select(delegate (ProjectItemConsumption x)
                    {
                        return string.IsNullOrWhiteSpace(x.UnitName) ? UiStrings.cYA() : x.UnitName;
                    }).Distinct().ToList();

                    StatementRow section = new StatementRow(StatementRowKind.Section, captionOf(first), 0)
                    {
                        Key = group.Key,
                        Code = codeOf(first)
                    };
                    section.Set(UiStrings.IF(), cost);
                    // Quantities are summed only when the section has one unit. For example, 5 kg
                    // plus 3 kg gives 8 with unit kg. Mixed units such as 5 kg and 2 bag leave the
                    // quantity blank, and JoinUnits builds a per-unit text for the unit column
                    // instead.
                    if (units.Count == 1) section.Set(UiStrings.QuantityAltField(), group.Sum(delegate (ProjectItemConsumption x) { return x.Quantity; })).Set(UiStrings.MeasureKeyPrefix(), units[0]);
                    else section.Set(UiStrings.MeasureKeyPrefix(), JoinUnits(group));
                    // Outside the across-projects mode, the category column takes the first row's
                    // category. Across projects, the project column takes the first row's project.
                    if (!acrossProjects) section.Set(UiStrings.aXo(), first.CategoryName);
                    if (acrossProjects) section.Set(UiStrings.aXQ(), first.CenterName);
                    model.Rows.Add(section);
                    values.Add(cost);

                    // A section's transactions are listed by date at depth 1, each with the
                    // section key as its parent.
                    foreach (ProjectItemConsumption row in group.OrderBy(delegate (ProjectItemConsumption x) { return x.Date; }))
                    {
                        model.Rows.Add(CreateTransactionRow(row, group.Key, 1, showProject, values));
                        AddTransactionToPrint(print, row);
                    }
                }
            }

            // A grand total is built only when there are rows, because both modes add at least one
            // row per transaction. With no data the summaries stay empty and HasData reports
            // false.
            if (model.Rows.Count > 0)
            {
                // The grand cost and unit logic repeat the section logic over every row in scope.
                // The summed quantity is kept only when all rows share one unit.
                decimal totalCost = rows.Sum(delegate (ProjectItemConsumption x) { return x.TotalCost; });
                model.TotalCost = totalCost;
                List<string> scopeUnits = rows.Select(delegate (ProjectItemConsumption x)
                {
                    return string.IsNullOrWhiteSpace(x.UnitName) ? UiStrings.cYA() : x.UnitName;
                }).Distinct().ToList();
                StatementRow grand = new StatementRow(StatementRowKind.Grand, UiStrings.ixn() + rows.Count.ToString(Inv) + UiStrings.iYJ(), 0)
                {
                    Key = UiStrings.gXY()
                };
                grand.Set(UiStrings.IF(), totalCost);
                if (scopeUnits.Count == 1) grand.Set(UiStrings.QuantityAltField(), rows.Sum(delegate (ProjectItemConsumption x) { return x.Quantity; })).Set(UiStrings.MeasureKeyPrefix(), scopeUnits[0]);
                else grand.Set(UiStrings.MeasureKeyPrefix(), UiStrings.Jdj());
                model.Summaries.Add(grand);

                // The total print row must match the eleven columns of CreatePrintTable, in order.
                // Its last column carries a different value from transaction rows, which marks it
                // as the total.
                print.Rows.Add(new object[]
                {
                    DBNull.Value, string.Empty, string.Empty, UiStrings.ItemCodeHeader(), string.Empty,
                    DBNull.Value, scopeUnits.Count == 1 ? scopeUnits[0] : UiStrings.JdK(),
                    DBNull.Value, totalCost, string.Empty, UiStrings.TotalField()
                });
                values.Add(totalCost);
            }

            model.PrintTable = print;
            model.Format = ReportAmountFormat.ForValues(values, null);
            return model;
        }

        /// <summary>
        /// Builds one transaction row. It serves both modes: the flat mode passes no parent and
        /// depth 0, while grouped sections pass their key and depth 1.
        /// </summary>
        private static StatementRow CreateTransactionRow(ProjectItemConsumption row, string parentKey, int depth, bool showProject, List<decimal> values)
        {
            // Shows the invoice code when there is one, and otherwise the journal header code.
            // AddTransactionToPrint uses the same fallback so the grid and the print agree.
            string code = !string.IsNullOrWhiteSpace(row.InvoiceCode) ? row.InvoiceCode : row.RegHeadCode;
            StatementRow line = new StatementRow(StatementRowKind.Leaf, row.ItemName, depth)
            {
                ParentKey = parentKey,
                Code = code,
                Drill = row.RegHeadId > 0 ? new JournalEntryDrill(row.RegHeadId, row.RegHeadCode) : null,
                Tag = row
            };
            // When only one project is in scope, the project cell is left empty, which matches the
            // column being hidden by CreateColumns.
            line.Set(UiStrings.aXA(), row.Date)
                .Set(UiStrings.aXQ(), showProject ? row.CenterName : string.Empty)
                .Set(UiStrings.aXo(), row.CategoryName)
                .Set(UiStrings.QuantityAltField(), row.Quantity)
                .Set(UiStrings.MeasureKeyPrefix(), row.UnitName)
                .Set(UiStrings.ckc(), row.UnitCost)
                .Set(UiStrings.IF(), row.TotalCost)
                .Set(UiStrings.aXL(), row.StoreName)
                .Set(UiStrings.cXv(), row.DocKind);
            // Both the cost and the quantity go into values, so the chosen amount format also fits
            // the quantity column.
            values.Add(row.TotalCost);
            values.Add(row.Quantity);
            return line;
        }

        /// <summary>
        /// Adds up quantity per unit for a section with mixed units. Blank units fall under the
        /// shared placeholder. The comparer is ordinal, so unit names that differ only in case stay
        /// separate.
        /// </summary>
        private static string JoinUnits(IEnumerable<ProjectItemConsumption> rows)
        {
            Dictionary<string, decimal> totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (ProjectItemConsumption row in rows)
            {
                string unit = string.IsNullOrWhiteSpace(row.UnitName) ? UiStrings.cYA() : row.UnitName;
                decimal value;
                // When the unit is not in the dictionary yet, TryGetValue leaves value at 0, so
                // the first row of a unit simply starts its total.
                totals.TryGetValue(unit, out value);
                totals[unit] = value + row.Quantity;
            }
            // A null result from JoinQuantityTexts becomes an empty string, so the unit cell is
            // never null.
            return ProjectInsightsDataService.JoinQuantityTexts(totals) ?? string.Empty;
        }

        private static void AddTransactionToPrint(DataTable table, ProjectItemConsumption row)
        {
            string code = !string.IsNullOrWhiteSpace(row.InvoiceCode) ? row.InvoiceCode : row.RegHeadCode;
            // Values are added by position. Their order has to follow the column order in
            // CreatePrintTable exactly, or values land in the wrong columns.
            table.Rows.Add(new object[]
            {
                row.Date, code, row.CenterName, row.ItemName, row.CategoryName,
                row.Quantity, row.UnitName, row.UnitCost, row.TotalCost,
                row.StoreName, UiStrings.WU()
            });
        }

        /// <summary>
        /// The column names here are the keys used by PrintColumns and by the total row. The last
        /// column exists only to tell row kinds apart and is not printed.
        /// </summary>
        private static DataTable CreatePrintTable()
        {
            DataTable table = new DataTable(UiStrings.Jdk());
            table.Columns.Add(UiStrings.aXA(), typeof(DateTime));
            table.Columns.Add(UiStrings.JdL(), typeof(string));
            table.Columns.Add(UiStrings.aXQ(), typeof(string));
            table.Columns.Add(UiStrings.aaf(), typeof(string));
            table.Columns.Add(UiStrings.aXo(), typeof(string));
            table.Columns.Add(UiStrings.QuantityAltField(), typeof(decimal));
            table.Columns.Add(UiStrings.MeasureKeyPrefix(), typeof(string));
            table.Columns.Add(UiStrings.ckc(), typeof(decimal));
            table.Columns.Add(UiStrings.IF(), typeof(decimal));
            table.Columns.Add(UiStrings.aXL(), typeof(string));
            table.Columns.Add(UiStrings.cTz(), typeof(string));
            return table;
        }

        protected override bool HasData(StatementData3 result)
        {
            return result != null && result.Rows.Count > 0;
        }

        /// <summary>
        /// Runs after LoadData. It removes drill links the user may not follow, then binds columns,
        /// rows, summaries, chips and the title.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, StatementData3 result)
        {
            // Permission is checked once, with a sample journal drill. When it is denied, every
            // journal drill is cleared, and the drill column then disappears.
            bool canDrill = CanDrill(new JournalEntryDrill(1, string.Empty));
            foreach (StatementRow row in result.Rows)
            {
                if (row.Drill is JournalEntryDrill && !canDrill)
                    row.Drill = null;
            }

            bool acrossProjects = string.Equals(query.Choice(UiStrings.iwn(), UiStrings.bWd()), UiStrings.hte(), StringComparison.OrdinalIgnoreCase);
            // Uses the same rule as LoadData, so the project column appears exactly when the rows
            // have project values filled in.
            bool showProject = acrossProjects || ProjectLookupFilter.ReadSelectedId(query) == 0;
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = result.Rows.Any(delegate (StatementRow row) { return row.Drill != null; });
            _grid.SetColumns(CreateColumns(showProject));
            // Summaries are passed only when there are rows, so an empty result shows no total
            // line.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);

            bool currentOnly = query.Toggle(UiStrings.JDI(), false);
            List<ReportChip> chips = query.BuildChips(null, currentOnly).ToList();
            if (currentOnly)
                chips.Add(new ReportChip(UiStrings.ect(), UiStrings.DNg(), UiStrings.JDi(), ReportChipTone.Info, null));
            // The across-projects chip shows the count of distinct projects computed in LoadData.
            if (acrossProjects)
                chips.Add(new ReportChip(UiStrings.ecv(), UiStrings.Jdl(), UiStrings.JdM() + result.Projects.ToString(Inv) + UiStrings.JCx(), ReportChipTone.Info, UiStrings.Jdm()));
            chips.Add(new ReportChip(UiStrings.CjF(), UiStrings.exv(), result.Transactions.ToString(Inv), ReportChipTone.Neutral, null));
            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
            // The title suffix is the item name when comparing projects. Otherwise it is the
            // selected project name, or the fallback text.
            SetDynamicTitle(UiStrings.JdN() + (acrossProjects ? ItemScopeName(query) : ProjectTitleSuffix(query)));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // قالب الطباعة — جدول حركات.
            Func<ReportOutputRequest, ReportPrintSettings, XtraReport> builder = delegate (ReportOutputRequest request, ReportPrintSettings print)
            {
                StatementData3 data = request.Payload as StatementData3;
                ReportQuery query = request.Query;
                // The builder depends on the payload being the model from LoadData, with its
                // PrintTable, and on a query. Anything else fails with a message instead of
                // printing an empty report.
                if (data == null || query == null)
                    throw new InvalidOperationException(MessageTexts.amQ());

                bool currentOnly = query.Toggle(UiStrings.JDI(), false);
                bool acrossProjects = string.Equals(query.Choice(UiStrings.iwn(), UiStrings.bWd()), UiStrings.hte(), StringComparison.OrdinalIgnoreCase);
                string scopeName = acrossProjects
                    ? UiStrings.cuj() + ItemScopeName(query) + MessageTexts.amx()
                    : ProjectLookupFilter.ReadSelectedName(query) + ScopeDetail(query);

                // With the current-only toggle on, the printed period starts and ends on the end
                // date; otherwise it runs from the start date to the end date.
                return ProjectReportFactory.CreateReport(data.PrintTable, UiStrings.afp(), scopeName,
                    currentOnly ? query.DateTo.Date : query.DateFrom.Date,
                    query.DateTo.Date,
                    PrintColumns(), print, MessageTexts.amQ());
            };
            return new DelegateReportPrintBuilder(builder, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base request may be null, for example when there is nothing to output. The
            // analytical template and landscape page are set only on a real request.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// Lazily yields the grid columns. The project column is included only when showProject is
        /// true. Code and item are not listed, because the grid's own code and caption columns show
        /// them.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> CreateColumns(bool showProject)
        {
            yield return ReportColumnDefinition.Date(UiStrings.aXA(), UiStrings.wf(), 96);
            if (showProject)
                yield return new ReportColumnDefinition(UiStrings.aXQ(), UiStrings.aXq(), ReportColumnKind.Text) { Width = 170, MinWidth = 120, PrintWeight = 1.2f };
            yield return new ReportColumnDefinition(UiStrings.aXo(), UiStrings.aXP(), ReportColumnKind.Text) { Width = 130, MinWidth = 96, PrintWeight = 0.9f };
            yield return ReportColumnDefinition.Amount(UiStrings.QuantityAltField(), UiStrings.Xj(), null, 104);
            yield return new ReportColumnDefinition(UiStrings.MeasureKeyPrefix(), UiStrings.XJ(), ReportColumnKind.Text) { Width = 150, MinWidth = 80, PrintWeight = 0.8f };
            yield return ReportColumnDefinition.Amount(UiStrings.ckc(), UiStrings.Clu(), null, 112);
            yield return ReportColumnDefinition.Amount(UiStrings.IF(), UiStrings.aXC(), null, 136);
            yield return new ReportColumnDefinition(UiStrings.aXL(), UiStrings.XK(), ReportColumnKind.Text) { Width = 120, MinWidth = 90, PrintWeight = 0.8f };
            yield return new ReportColumnDefinition(UiStrings.cXv(), UiStrings.DFd(), ReportColumnKind.Text) { Width = 120, MinWidth = 90, PrintWeight = 0.8f };
        }

        private static List<ProjectReportsPrintExportService.PrintColumn> PrintColumns()
        {
            // The ten print weights add up to 1.00
            // (0.08+0.10+0.13+0.18+0.10+0.07+0.07+0.09+0.10+0.08), so the columns share the full
            // page width. Unit cost and total are the two marked true.
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(UiStrings.aXA(), UiStrings.wf(), 0.08f, false),
                ProjectReportFactory.CreateColumn(UiStrings.JdL(), UiStrings.eml(), 0.10f, false),
                ProjectReportFactory.CreateColumn(UiStrings.aXQ(), UiStrings.aXq(), 0.13f, false),
                ProjectReportFactory.CreateColumn(UiStrings.aaf(), UiStrings.aDq(), 0.18f, false),
                ProjectReportFactory.CreateColumn(UiStrings.aXo(), UiStrings.aXP(), 0.10f, false),
                ProjectReportFactory.CreateColumn(UiStrings.QuantityAltField(), UiStrings.Xj(), 0.07f, false),
                ProjectReportFactory.CreateColumn(UiStrings.MeasureKeyPrefix(), UiStrings.XJ(), 0.07f, false),
                ProjectReportFactory.CreateColumn(UiStrings.ckc(), UiStrings.Clu(), 0.09f, true),
                ProjectReportFactory.CreateColumn(UiStrings.IF(), UiStrings.aXC(), 0.10f, true),
                ProjectReportFactory.CreateColumn(UiStrings.aXL(), UiStrings.XK(), 0.08f, false)
            };
        }

        private void OnModeChanged()
        {
            // Any mode switch asks for a reload through ReloadIfLoaded, since rows and sections
            // are shaped only in LoadData.
            ReloadIfLoaded();
        }

        private static string ProjectTitleSuffix(ReportQuery query)
        {
            // A null query or an empty project choice falls back to the same text used as the
            // project filter's default.
            string scopeName = query != null ? query.Choice(UiStrings.JCg(), string.Empty) : string.Empty;
            if (!string.IsNullOrWhiteSpace(scopeName)) return scopeName;
            return UiStrings.Eue();
        }

        private static string ItemScopeName(ReportQuery query)
        {
            string itemName = query != null ? ReportQueryLookups.ItemName(query) : string.Empty;
            if (!string.IsNullOrWhiteSpace(itemName)) return itemName;
            return UiStrings.aXy();
        }

        /// <summary>
        /// Adds the item and category to the printed scope name. For example, with only an item
        /// selected it returns the separator, then the item prefix and the item name. With neither
        /// selected it returns an empty string, leaving just the project name.
        /// </summary>
        private static string ScopeDetail(ReportQuery query)
        {
            List<string> parts = new List<string>();
            if (ReportQueryLookups.ItemUnitId(query) > 0) parts.Add(UiStrings.cuj() + ItemScopeName(query));
            if (ReportQueryLookups.ItemCategoryId(query) > 0) parts.Add(UiStrings.Ln() + ReportQueryLookups.ItemCategoryName(query));
            return parts.Count > 0 ? UiStrings.PayTypeSeparator() + string.Join(UiStrings.PayTypeSeparator(), parts) : string.Empty;
        }
    }
}
