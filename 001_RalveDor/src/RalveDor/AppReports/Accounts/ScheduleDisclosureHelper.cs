/*
 * Builds the DataTables behind the contract disclosure schedules. BuildScheduleTable picks a
 * builder from the definition's report kind. The summary and comparative builders load per-project
 * ledger figures through ProjectLedgerFigures.Load and keep only projects in progress at the date.
 * They turn those figures into MatrixDisclosureRow lists numbered by one shared sort counter, then
 * convert them with MatrixDisclosureDataTableFactory.ToDataTable and attach caption texts in
 * ExtendedProperties. ComputeNettedOffset caps the contract netting offset by the signed ledger
 * balances of the netted accounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Reports;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
  public sealed partial class ScheduleDisclosureHelper
  {
    private const string ContractNettingCaption = "ينزل: مقاصة أصول العقود بالتزاماتها لكل عقد وفق IFRS 15";
    private int _manualPreviousFiscalYearId;
    private const int MaxDetailLevel = 5;
    private const string CashAndEquivalentsCaption = "النقد وما في حكمه";
    public const string MovementTablePropertyKey = "MovementTable";
    public const string InventoryNotePropertyKey = "InventoryNote";
    public const string DistributionsDeclaredPropertyKey = "DistributionsDeclared";

    /// <summary>
    /// True for exactly the six kinds that BuildScheduleTable routes to a dedicated builder; every
    /// other kind falls through to its default branch.
    /// </summary>
    private static bool IsContractReportKind(DisclosureReportKind kind)
      => kind == DisclosureReportKind.ContractsSummarySchedule
         || kind == DisclosureReportKind.ContractBalancesSchedule
         || kind == DisclosureReportKind.ContractRevenueSchedule
         || kind == DisclosureReportKind.RemainingObligationsSchedule
         || kind == DisclosureReportKind.ContractProvisionsSchedule
         || kind == DisclosureReportKind.CenterResultsSchedule;

    private DataTable BuildScheduleTable(
      DisclosureDefinition definition,
      int scope,
      int? scopeId,
      DateTime asOfDate,
      DateTime? previousAsOfDate,
      int detailLevel)
    {
      // Each case forwards only the arguments its builder uses; for example, the contracts summary
      // ignores scope, the previous date and the detail level.
      switch (definition.Kind)
      {
        case DisclosureReportKind.ContractsSummarySchedule:
          return BuildContractsSummaryTable(asOfDate);
        case DisclosureReportKind.ContractBalancesSchedule:
          return BuildScheduleDisclosure(scope, asOfDate, previousAsOfDate);
        case DisclosureReportKind.ContractRevenueSchedule:
          return BuildComparativeDisclosure(scope, scopeId, asOfDate, previousAsOfDate, detailLevel);
        case DisclosureReportKind.RemainingObligationsSchedule:
          return BuildRemainingObligationSchedule(asOfDate);
        case DisclosureReportKind.ContractProvisionsSchedule:
          return BuildProvisionSchedule(scope, asOfDate);
        case DisclosureReportKind.CenterResultsSchedule:
          return BuildActivityScheduleTable(scope, asOfDate, detailLevel);
        default:
          // An unrecognised kind yields a table with the date column and no value columns, rather
          // than null or an exception.
          return MatrixDisclosureDataTableFactory.CreateTable(Array.Empty<string>(), UiStrings.DateCaption());
      }
    }

    /// <summary>
    /// Returns the netting offset capped by ledger balances, or 0 when netting does not apply.
    /// </summary>
    private decimal ComputeNettedOffset(
      int scope,
      DateTime asOfDate,
      int detailLevel)
    {
      // Netting only applies at summary level (detailLevel 0) and for a positive scope; any detail
      // level or scope of zero or less returns 0 with no database work.
      if (detailLevel > 0 || scope <= 0)
      {
        return 0m;
      }

      var netting = ProjectLedgerFigures.ComputeContractNetting(database, asOfDate);
      // No positive offset or no mapped account codes means there is nothing to cap, so the
      // balance query is skipped.
      if (netting.Offset <= 0m || netting.AccountCodes.Count == 0)
      {
        return 0m;
      }

      // Distinct collapses projects that share an account code, so each code's balance is loaded
      // once.
      var balances = LoadLedgerBalancesCached(
        netting.AccountCodes.Values.Distinct().ToList(),
        scope,
        asOfDate,
        0,
        false,
        false,
        true);
      // A project with no mapped code, or whose code has no loaded balance, contributes 0;
      // otherwise its raw balance is signed by account type through SignForDebitAccountType.
      decimal ResolveBalance(int projectId)
        => netting.AccountCodes.TryGetValue(projectId, out var code) && balances.TryGetValue(code, out var amount)
          ? SignForDebitAccountType(amount.AccountType, amount.Raw)
          : 0m;
      // CapBy receives the per-project balance resolver, and the Offset of its result is the value
      // returned.
      return netting.CapBy(ResolveBalance).Offset;
    }

    /// <summary>
    /// Pre-increments the caller's sort counter, so the first row built from sort = 0 gets
    /// SortOrder 1. Null guide numbers and descriptions become empty strings. A row is bold for any
    /// type except detail, and is marked as a total only for the totals type.
    /// </summary>
    private static MatrixDisclosureRow CreateMatrixRow(
      ref int sort,
      string guideNo,
      string description,
      string rowType,
      params KeyValuePair<string, decimal?>[] values)
    {
      var row = new MatrixDisclosureRow
      {
        GuideNo = guideNo ?? string.Empty,
        Description = description ?? string.Empty,
        SortOrder = ++sort,
        RowType = rowType,
        IsBold = rowType != UiStrings.DetailRowType(),
        IsTotal = rowType == UiStrings.TotalsRowType()
      };
      foreach (var value in values)
      {
        // Values round to two places away from zero, so 2.345 becomes 2.35 and -2.345 becomes
        // -2.35. A null stays null, which leaves a blank cell instead of a zero.
        row.Values[value.Key] = value.Value.HasValue
          ? Math.Round(value.Value.Value, 2, MidpointRounding.AwayFromZero)
          : (decimal?)null;
      }
      return row;
    }

    private static KeyValuePair<string, decimal?> MakeValueEntry(
      string caption,
      decimal? value)
    {
      return new KeyValuePair<string, decimal?>(caption, value);
    }

    /// <summary>
    /// Section header rows carry only a title and the shared sort number, with no values and no
    /// guide number.
    /// </summary>
    private static MatrixDisclosureRow CreateHeaderRow(ref int sort, string title)
    {
      return new MatrixDisclosureRow
      {
        Description = title,
        SortOrder = ++sort,
        RowType = UiStrings.DirectionRowType(),
        IsBold = true
      };
    }

    private static string FormatAsOfLabel(DateTime asOfDate)
    {
      return UiStrings.AmountsAtCaption() + MelroliaFormats.FormatDate(asOfDate.Date);
    }

    private List<ProjectLedgerFigures> LoadLedgerFigures(DateTime asOfDate)
    {
      return ProjectLedgerFigures.Load(database, asOfDate, 0);
    }

    /// <summary>
    /// Builds a per-project revenue and cost comparison between two dates, followed by profit,
    /// provisions, incidental revenue and grand total lines.
    /// </summary>
    private DataTable BuildComparativeTable(
      DisclosureDefinition definition,
      int scope,
      int? scopeId,
      DateTime asOfDate,
      DateTime? previousAsOfDate)
    {
      var hasPrevious = previousAsOfDate.HasValue;
      var columns = new[]
      {
        UiStrings.CurrentAmountCaption(),
        UiStrings.PreviousAmountCaption(),
        UiStrings.ChangeColumnCaption()
      };

      var rows = new List<MatrixDisclosureRow>();
      var sort = 0;
      // ToDictionary throws if two in-progress projects share a CenterId.
      var current = LoadLedgerFigures(asOfDate)
        .Where(project => project.IsInProgress(asOfDate))
        .ToDictionary(project => project.CenterId);

      // With no previous date the previous set is empty, so only current projects are listed.
      var previous = previousAsOfDate.HasValue
        ? LoadLedgerFigures(previousAsOfDate.Value)
            .Where(project => project.IsInProgress(previousAsOfDate.Value))
            .ToDictionary(project => project.CenterId)
        : new Dictionary<int, ProjectLedgerFigures>();

      // Ids always come from the union of both key sets, so the previous lookup cannot miss.
      // Current figures win, so a project present at both dates takes its code and name from the
      // current date.
      ProjectLedgerFigures FiguresById(int id)
        => current.TryGetValue(id, out var figures) ? figures : previous[id];

      string CaptionWithContract(int id)
      {
        var figures = FiguresById(id);
        return figures.CenterCode + " - " + figures.CenterName;
      }

      // A project present only at the previous date shows 0 in the current column, not a blank.
      decimal? CurrentValueOf(int id, Func<ProjectLedgerFigures, decimal> selector)
        => current.TryGetValue(id, out var figures) ? selector(figures) : 0m;

      // A null here blanks the whole previous column when there is no comparison date; a project
      // missing only from the previous set shows 0.
      decimal? PreviousValueOf(int id, Func<ProjectLedgerFigures, decimal> selector)
      {
        if (!previousAsOfDate.HasValue)
        {
          return null;
        }
        return previous.TryGetValue(id, out var figures) ? selector(figures) : 0m;
      }

      MatrixDisclosureRow BuildMatrixRow(string description, decimal? currentValue, decimal? previousValue, string rowType)
        => CreateMatrixRow(ref sort, string.Empty, description, rowType,
          MakeValueEntry(UiStrings.CurrentAmountCaption(), currentValue),
          MakeValueEntry(UiStrings.PreviousAmountCaption(), previousValue));

      // With no projects at either date the table holds one placeholder row and gets no
      // ExtendedProperties.
      if (current.Count == 0 && previous.Count == 0)
      {
        rows.Add(new MatrixDisclosureRow
        {
          Description = UiStrings.NoContractsInProgressCaption(),
          SortOrder = ++sort,
          RowType = UiStrings.DetailRowType()
        });
        return MatrixDisclosureDataTableFactory.ToDataTable(rows, columns, UiStrings.DateCaption());
      }

      // Union removes ids found at both dates, and the ordinal sort on code then name fixes one
      // order that both sections reuse.
      var orderedIds = current.Keys
        .Union(previous.Keys)
        .Select(FiguresById)
        .OrderBy(project => project.CenterCode, StringComparer.Ordinal)
        .ThenBy(project => project.CenterName, StringComparer.Ordinal)
        .Select(project => project.CenterId)
        .ToList();

      // The revenue and cost sections each list every id in the same order, so rows line up
      // project by project.
      rows.Add(CreateHeaderRow(ref sort, UiStrings.ContractRevenueSectionCaption()));
      foreach (var id in orderedIds)
      {
        rows.Add(BuildMatrixRow(
          CaptionWithContract(id),
          CurrentValueOf(id, project => project.ContractRevenue),
          PreviousValueOf(id, project => project.ContractRevenue),
          UiStrings.DetailRowType()));
      }

      rows.Add(CreateHeaderRow(ref sort, UiStrings.CostIncurredSectionCaption()));
      foreach (var id in orderedIds)
      {
        rows.Add(BuildMatrixRow(
          CaptionWithContract(id),
          CurrentValueOf(id, project => project.CostIncurred),
          PreviousValueOf(id, project => project.CostIncurred),
          UiStrings.DetailRowType()));
      }

      // Totals are summed from unrounded figures and rounded only in CreateMatrixRow, so they can
      // differ by a cent from the sum of the rounded detail cells.
      var currentRevenue = current.Values.Sum(project => project.ContractRevenue);
      var previousRevenue = previous.Values.Sum(project => project.ContractRevenue);
      var currentCost = current.Values.Sum(project => project.CostIncurred);
      var previousCost = previous.Values.Sum(project => project.CostIncurred);
      var currentProvisions = current.Values.Sum(project => project.ProvisionsNet);
      var previousProvisions = previous.Values.Sum(project => project.ProvisionsNet);
      var currentIncidental = current.Values.Sum(project => project.IncidentalRevenue);
      var previousIncidental = previous.Values.Sum(project => project.IncidentalRevenue);

      // Previous sums are 0 when there is no previous date, so hasPrevious swaps them for null to
      // keep that column blank.
      rows.Add(BuildMatrixRow(UiStrings.PreCompletionProfitCaption(),
        currentRevenue - currentCost,
        hasPrevious ? previousRevenue - previousCost : (decimal?)null,
        UiStrings.SubtotalRowType()));
      // The provisions line appears only when either date has a nonzero total; without a previous
      // date this depends on the current total alone.
      if (currentProvisions != 0m || previousProvisions != 0m)
      {
        rows.Add(BuildMatrixRow(UiStrings.ProvisionsCaption(),
          currentProvisions,
          hasPrevious ? previousProvisions : (decimal?)null,
          UiStrings.DetailRowType()));
      }

      rows.Add(BuildMatrixRow(UiStrings.IncidentalRevenueCaption(),
        currentIncidental,
        hasPrevious ? previousIncidental : (decimal?)null,
        UiStrings.DetailRowType()));
      // For example, revenue 1000, cost 700, provisions 50 and incidental revenue 20 give a grand
      // total of 270.
      rows.Add(BuildMatrixRow(UiStrings.GrandTotalCaption(),
        currentRevenue - currentCost - currentProvisions + currentIncidental,
        hasPrevious
          ? previousRevenue - previousCost - previousProvisions + previousIncidental
          : (decimal?)null,
        UiStrings.TotalsRowType()));
      var table = MatrixDisclosureDataTableFactory.ToDataTable(rows, columns, UiStrings.DateCaption());
      // The as-of captions for both dates ride in ExtendedProperties, beside the rows rather than
      // in them.
      table.ExtendedProperties[UiStrings.AsOfCaptionPropertyKey()] = FormatAsOfLabel(asOfDate);
      if (previousAsOfDate.HasValue)
      {
        table.ExtendedProperties[UiStrings.PreviousAsOfCaptionPropertyKey()] = FormatAsOfLabel(previousAsOfDate.Value);
      }
      table.ExtendedProperties[UiStrings.ProjectColumnCaption()] = UiStrings.PerProjectBreakdownCaption();
      return table;
    }

    /// <summary>
    /// Lists each in-progress project in the order Load returns it, with no sorting, then adds a
    /// totals row.
    /// </summary>
    private DataTable BuildContractsSummaryTable(DateTime asOfDate)
    {
      var columns = new[]
      {
        UiStrings.ContractValueCaption(),
        UiStrings.CostIncurredCaption(),
        UiStrings.EtcCaption(),
        UiStrings.RevenueToDateCaption(),
        UiStrings.ProfitToDateCaption(),
        UiStrings.CompletionPercentCaption(),
        UiStrings.ProvisionsColumnCaption(),
        UiStrings.BilledToDateCaption(),
        UiStrings.AdvancesBalanceCaption(),
        UiStrings.RetentionBalanceCaption(),
        UiStrings.NetContractPositionCaption()
      };

      var rows = new List<MatrixDisclosureRow>();
      var sort = 0;
      var projects = LoadLedgerFigures(asOfDate)
        .Where(project => project.IsInProgress(asOfDate))
        .ToList();

      // An empty project list yields one placeholder row with no totals row and no
      // ExtendedProperties.
      if (projects.Count == 0)
      {
        rows.Add(new MatrixDisclosureRow { Description = UiStrings.NoContractsCaption(), SortOrder = ++sort, RowType = UiStrings.DetailRowType() });
        return MatrixDisclosureDataTableFactory.ToDataTable(rows, columns, UiStrings.DateCaption());
      }

      foreach (var project in projects)
      {
        // The center code fills the guide column, and manually valued projects get a marker
        // appended to their name.
        rows.Add(CreateMatrixRow(
          ref sort,
          project.CenterCode,
          project.IsManualMethod ? project.CenterName + UiStrings.ManualMethodActivatedCaption() : project.CenterName,
          UiStrings.DetailRowType(),
          MakeValueEntry(UiStrings.ContractValueCaption(), project.ContractValue),
          MakeValueEntry(UiStrings.CostIncurredCaption(), project.CostIncurred),
          MakeValueEntry(UiStrings.EtcCaption(), project.EstimatedCostToComplete),
          MakeValueEntry(UiStrings.RevenueToDateCaption(), project.ContractRevenue),
          MakeValueEntry(UiStrings.ProfitToDateCaption(), project.ProfitToDate),
          MakeValueEntry(UiStrings.CompletionPercentCaption(), project.CompletionPercent),
          MakeValueEntry(UiStrings.ProvisionsColumnCaption(), project.LossProvisionBalance + project.MaintenanceProvisionBalance),
          MakeValueEntry(UiStrings.BilledToDateCaption(), project.BilledToDate),
          MakeValueEntry(UiStrings.AdvancesBalanceCaption(), project.AdvancesBalance),
          MakeValueEntry(UiStrings.RetentionBalanceCaption(), project.RetentionReceivableBalance),
          MakeValueEntry(UiStrings.NetContractPositionCaption(), project.NetContractPosition)));
      }

      // Completion percent is null in the totals row, leaving that cell blank, because per-project
      // percentages do not add up to a meaningful total.
      rows.Add(CreateMatrixRow(ref sort, string.Empty, UiStrings.GrandTotalCaption(), UiStrings.TotalsRowType(),
        MakeValueEntry(UiStrings.ContractValueCaption(), projects.Sum(project => project.ContractValue)),
        MakeValueEntry(UiStrings.CostIncurredCaption(), projects.Sum(project => project.CostIncurred)),
        MakeValueEntry(UiStrings.EtcCaption(), projects.Sum(project => project.EstimatedCostToComplete)),
        MakeValueEntry(UiStrings.RevenueToDateCaption(), projects.Sum(project => project.ContractRevenue)),
        MakeValueEntry(UiStrings.ProfitToDateCaption(), projects.Sum(project => project.ProfitToDate)),
        MakeValueEntry(UiStrings.CompletionPercentCaption(), null),
        MakeValueEntry(UiStrings.ProvisionsColumnCaption(), projects.Sum(project => project.LossProvisionBalance + project.MaintenanceProvisionBalance)),
        MakeValueEntry(UiStrings.BilledToDateCaption(), projects.Sum(project => project.BilledToDate)),
        MakeValueEntry(UiStrings.AdvancesBalanceCaption(), projects.Sum(project => project.AdvancesBalance)),
        MakeValueEntry(UiStrings.RetentionBalanceCaption(), projects.Sum(project => project.RetentionReceivableBalance)),
        MakeValueEntry(UiStrings.NetContractPositionCaption(), projects.Sum(project => project.NetContractPosition))));

      var table = MatrixDisclosureDataTableFactory.ToDataTable(rows, columns, UiStrings.DateCaption());
      // The breakdown caption is stored under the project column caption as its ExtendedProperties
      // key.
      table.ExtendedProperties[UiStrings.ProjectColumnCaption()] = UiStrings.DetailedContractBreakdownCaption();
      return table;
    }
  }
}
