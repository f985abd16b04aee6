/*
 * Builds movement disclosure tables that show an opening balance, the period's movements and a
 * closing balance for provisions, the receivables allowance and dividends, plus a single-value
 * inventory note. GetMovementData chooses a builder by report kind. LinkMovementSheet attaches the
 * resulting table to another table's ExtendedProperties, and GetDeclaredDistributions reads the
 * share total that the dividends builder leaves there. Each builder creates its table with
 * CreateScheduleTable, then appends rows through the Add*Row helpers, which share a sort counter
 * passed by ref. A per-builder state object holds the loaded balances and running totals. The
 * hideZeroRows flag and the IsNearZero tolerance decide which all-zero rows or schedules are left
 * out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// مصدر بيانات إفصاحات الحركة: جداول إفصاحات الحسابات التابعة مجدولة بأعمدة
    /// "الرصيد أول الأجل / حركات الأجل / الرصيد آخر الأجل".
    /// </summary>
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Removes every row that filter.IsEmptyRow flags, judging each row only by the table's
        /// amount columns. A null table or a table with no rows is left as it is.
        /// </summary>
        private static void PruneRedundantRows(System.Data.DataTable table)
        {
            ColumnFilter filter = new ColumnFilter();
            if (table == null || table.Rows.Count == 0)
                return;
            // The amount-column names must be set on the filter before any row is tested, because
            // IsEmptyRow runs with this list already in place.
            filter.amountColumns = table.Columns.Cast<DataColumn>()
                .Where(DelegateCache.Instance.IsAmountColumn)
                .Select(DelegateCache.Instance.ColumnNameOf)
                .ToList();
            // ToList takes a snapshot of the matching rows first, because removing rows from
            // table.Rows while the query is still enumerating them would throw.
            foreach (DataRow row in table.AsEnumerable().Where(filter.IsEmptyRow).ToList())
                table.Rows.Remove(row);
        }

        /// <summary>
        /// يبني جدول بيانات الإفصاح الحركي للمُجدول المطلوب للسنة المالية
        /// والفترة الحاليتين. يرجع null عندما لا يكون للتقرير مُجدول حركي.
        ///
        /// hideZeroRows=true (القيمة الافتراضية): يُخفي أسطر الحركات الصفرية.
        /// hideZeroRows=false: يعرض كامل المجدول بكل الأسطر الصفرية.
        /// </summary>
        public System.Data.DataTable GetMovementData(
            DisclosureDefinition definition,
            int currentFiscalYearId,
            DateTime currentAsOfDate,
            int costCenterId = 0,
            bool hideZeroRows = true)
        {
            // A missing definition or a fiscal year id of zero or less gives null without touching
            // any builder. Callers treat this the same as a kind that has no movement schedule.
            if (definition == null || currentFiscalYearId <= 0)
                return null;

            // Each builder receives the same four arguments, so they all share one period and one
            // cost-center scope. A costCenterId of 0 is the default.
            switch (definition.Kind)
            {
                case DisclosureReportKind.ProvisionsSchedule:
                    return BuildProvisionsSchedule(
                        currentFiscalYearId, currentAsOfDate, costCenterId, hideZeroRows);
                case DisclosureReportKind.DividendsSchedule:
                    return BuildDividendsSchedule(
                        currentFiscalYearId, currentAsOfDate, costCenterId, hideZeroRows);
                case DisclosureReportKind.InventorySchedule:
                    return BuildInventorySchedule(
                        currentFiscalYearId, currentAsOfDate, costCenterId, hideZeroRows);
                case DisclosureReportKind.ReceivablesSchedule:
                // Both receivables kinds produce the same table. That builder can also return null
                // when hideZeroRows is true and every total is near zero, so callers must handle
                // null even for supported kinds.
                case DisclosureReportKind.ReceivablesTotalSchedule:
                    return BuildReceivablesSchedule(
                        currentFiscalYearId, currentAsOfDate, costCenterId, hideZeroRows);
                // Any other kind, including the sign-off kinds handled further down, has no
                // movement schedule here.
                default:
                    return null;
            }
        }

        /// <summary>
        /// يحسب مبلغ التوزيعات المقترحة من مُجدول الأرباح الموزعة.
        /// unavailableReason يوضح سبب عدم توفر المبلغ.
        /// </summary>
        public decimal? GetDeclaredDistributions(
            int fiscalYearId, DateTime asOfDate, int costCenterId,
            out string unavailableReason)
        {
            // A null reason goes with a non-null result. Each failure path below sets a reason and
            // returns null.
            unavailableReason = null;
            if (fiscalYearId <= 0)
            {
                unavailableReason = "تعذر تحميل القيمة المقترحة بلا سنة مالية مؤهلة.";
                return null;
            }
            // This reads the same active dividend lines that BuildDividendsSchedule re-reads, so
            // the builder is reached only after this list was found non-empty. That keeps it off
            // its text-only path, which never stores a share total.
            if (!UasStatementMap.Disclosures.Active(
                    UasStatementMap.Disclosures.DividendLines).Any())
            {
                unavailableReason =
                    "لا توجد بنود أسهم معتمدة تحت " + UasStatementMap.Disclosures.DividendsRoot.Join("-") +
                    " داخل القائمة المعتمدة.";
                return null;
            }

            // hideZeroRows is fixed at true here. The share total is summed from the family rows
            // the builder adds, so this caller never sees the zero rows of the full schedule.
            var movement = BuildDividendsSchedule(
                fiscalYearId, asOfDate, costCenterId, hideZeroRows: true);
            object extended = movement.ExtendedProperties[DisclosureExtendedKeys.ShareTotalAmount];
            // ExtendedProperties is a Hashtable-based collection, so a missing key reads as null
            // and the pattern fails. The pattern succeeds only when the builder stored a decimal.
            if (extended is decimal declared) return declared;

            // This is the fallback when no decimal share total came back from the builder.
            unavailableReason =
                "لا يمكن التسوية إلى قيمة واحدة بين قيمة المقترح من الجمعية وقيمة أسهم أعضاء " +
                "مجلس الإدارة من خانة المراقبة المستلمة — راجع التفاصيل بعمود التسوية.";
            return null;
        }

        private void LinkMovementSheet(
            System.Data.DataTable target, DisclosureDefinition definition,
            int fiscalYearId, DateTime asOfDate, int costCenterId,
            bool hideZeroRows)
        {
            // A missing target or definition leaves the target untouched, and so does a null
            // movement table below. The target then carries no movement entry at all instead of an
            // empty table.
            if (target == null || definition == null) return;
            System.Data.DataTable movement = GetMovementData(
                definition, fiscalYearId, asOfDate, costCenterId, hideZeroRows);
            if (movement == null) return;
            // The inventory note is stored under its own key and every other kind under the
            // general movement key, so one target can hold both without one overwriting the other.
            string suffix = definition.Kind == DisclosureReportKind.InventorySchedule
                ? DisclosureExtendedKeys.InventoryMovementSuffix
                : DisclosureExtendedKeys.MovementSuffix;
            target.ExtendedProperties[suffix] = movement;
            // The share total is copied up so that a reader of the target does not have to open
            // the nested movement table. Only the dividends builder sets this key.
            if (movement.ExtendedProperties.ContainsKey(
                DisclosureExtendedKeys.ShareTotalAmount))
                target.ExtendedProperties[DisclosureExtendedKeys.ShareTotalAmount] =
                    movement.ExtendedProperties[DisclosureExtendedKeys.ShareTotalAmount];
        }

        /// <summary>
        /// Builds an empty table with eight fixed layout columns followed by the decimal amount
        /// columns, in the order given. Example: the provisions call passes five pairs, so the
        /// table gets 13 columns, with the amounts at indexes 8 to 12.
        /// </summary>
        private static System.Data.DataTable CreateScheduleTable(
            string name, string periodNote,
            params (string Header, string Role)[] amountColumns)
        {
            System.Data.DataTable dt = new System.Data.DataTable(name);
            dt.Columns.Add(DisclosureExtendedKeys.RowLabelColumn, typeof(string));
            dt.Columns.Add(DisclosureExtendedKeys.AccountCodeColumn, typeof(string));
            dt.Columns.Add(DisclosureExtendedKeys.DepthColumn, typeof(int));
            dt.Columns.Add(DisclosureExtendedKeys.SortColumn, typeof(int));
            dt.Columns.Add(DisclosureExtendedKeys.RowKindColumn, typeof(string));
            dt.Columns.Add(DisclosureExtendedKeys.BoldColumn, typeof(bool));
            dt.Columns.Add(DisclosureExtendedKeys.TotalColumn, typeof(bool));
            dt.Columns.Add(DisclosureExtendedKeys.NoteColumn, typeof(string));
            // The amount columns must come directly after NoteColumn, because AddAmountRow fills
            // amounts by position starting there. Adding a fixed column after NoteColumn would
            // shift every amount.
            foreach ((string header, string role) in amountColumns)
            {
                dt.Columns.Add(header, typeof(decimal));
                // Each header's role is stored under the prefix plus the header text. Two amount
                // columns with the same header would fail on Columns.Add before this line runs.
                dt.ExtendedProperties[DisclosureExtendedKeys.ColumnRolePrefix + header] = role;
            }
            dt.ExtendedProperties[DisclosureExtendedKeys.PeriodNote] = periodNote;
            return dt;
        }

        /// <summary>
        /// Appends one row and writes the amounts by position into the amount columns. Sort is
        /// shared by ref, so rows keep their insertion order across all helper calls made for one
        /// table.
        /// </summary>
        private static void AddAmountRow(
            System.Data.DataTable dt, ref int sort, string code, string name,
            int depth, string kind, params decimal[] amounts)
        {
            DataRow row = dt.NewRow();
            row[DisclosureExtendedKeys.RowLabelColumn] = code ?? string.Empty;
            row[DisclosureExtendedKeys.AccountCodeColumn] = name ?? string.Empty;
            row[DisclosureExtendedKeys.DepthColumn] = depth;
            // Pre-increment makes the first row's sort value 1 when the counter starts at 0.
            row[DisclosureExtendedKeys.SortColumn] = ++sort;
            row[DisclosureExtendedKeys.RowKindColumn] = kind;
            // Any kind other than Leaf is bold, but only the Total kind also sets the total flag.
            // Section rows are therefore bold without being totals.
            row[DisclosureExtendedKeys.BoldColumn] = kind != DisclosureExtendedKeys.Rows.Leaf;
            row[DisclosureExtendedKeys.TotalColumn] =
                kind == DisclosureExtendedKeys.Rows.Total;
            row[DisclosureExtendedKeys.NoteColumn] = DBNull.Value;
            // Example: NoteColumn is the eighth column, at index 7, so the first amount goes to
            // index 8.
            int first = dt.Columns.IndexOf(DisclosureExtendedKeys.NoteColumn) + 1;
            // Extra amounts beyond the last column are dropped. With fewer amounts than columns,
            // the remaining cells keep the new row's default value, which is DBNull unless the
            // column sets another default.
            for (int i = 0; i < amounts.Length && first + i < dt.Columns.Count; i++)
                row[first + i] = RoundAmount2(amounts[i]);
            dt.Rows.Add(row);
        }

        /// <summary>
        /// Adds a leaf row that carries only a note and no amounts. The builders use it as the
        /// whole body of a schedule when no disclosure lines are active.
        /// </summary>
        private static void AddTextRow(
            System.Data.DataTable dt, ref int sort, string code, string name,
            int depth, string note)
        {
            DataRow row = dt.NewRow();
            row[DisclosureExtendedKeys.RowLabelColumn] = code ?? string.Empty;
            row[DisclosureExtendedKeys.AccountCodeColumn] = name ?? string.Empty;
            row[DisclosureExtendedKeys.DepthColumn] = depth;
            row[DisclosureExtendedKeys.SortColumn] = ++sort;
            row[DisclosureExtendedKeys.RowKindColumn] = DisclosureExtendedKeys.Rows.Leaf;
            row[DisclosureExtendedKeys.BoldColumn] = false;
            row[DisclosureExtendedKeys.TotalColumn] = false;
            row[DisclosureExtendedKeys.NoteColumn] = note ?? string.Empty;
            dt.Rows.Add(row);
        }

        /// <summary>
        /// Writes InventoryValueColumn and the BindingPropertyName column by name, so it works only
        /// on a table that has both columns, as the inventory table built below does. The note goes
        /// to the binding column, while noteFormula goes to NoteColumn.
        /// </summary>
        private static void AddValueRow(
            System.Data.DataTable dt, ref int sort, string code, string name,
            int depth, bool bold, decimal? amount, string note,
            string noteFormula = null)
        {
            DataRow row = dt.NewRow();
            row[DisclosureExtendedKeys.RowLabelColumn] = code ?? string.Empty;
            row[DisclosureExtendedKeys.AccountCodeColumn] = name ?? string.Empty;
            row[DisclosureExtendedKeys.DepthColumn] = depth;
            row[DisclosureExtendedKeys.SortColumn] = ++sort;
            // The row kind is derived as follows. Bold gives Total. Otherwise, an amount or a
            // formula gives Leaf. With neither, the row is a Section heading. Example: the policy
            // header row below has a null amount and a null formula, so it becomes a Section row.
            row[DisclosureExtendedKeys.RowKindColumn] = bold
                ? DisclosureExtendedKeys.Rows.Total
                : amount.HasValue || noteFormula != null
                    ? DisclosureExtendedKeys.Rows.Leaf
                    : DisclosureExtendedKeys.Rows.Section;
            row[DisclosureExtendedKeys.BoldColumn] = bold;
            row[DisclosureExtendedKeys.TotalColumn] = bold;
            row[DisclosureExtendedKeys.NoteColumn] =
                noteFormula != null ? (object)noteFormula : DBNull.Value;
            row[DisclosureExtendedKeys.InventoryValueColumn] =
                amount.HasValue ? (object)RoundAmount2(amount.Value) : DBNull.Value;
            row[Localization2.UiStrings.BindingPropertyName()] = note ?? string.Empty;
            dt.Rows.Add(row);
        }

        /// <summary>
        /// Rounds half away from zero. Example: 2.345 becomes 2.35 and -2.345 becomes -2.35,
        /// whereas banker's rounding would give 2.34 and -2.34.
        /// </summary>
        private static decimal RoundAmount2(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The bound is inclusive. Example: 0.005 and -0.005 both count as zero, while 0.0051 does
        /// not.
        /// </summary>
        private static bool IsNearZero(decimal value)
        {
            return Math.Abs(value) <= 0.005m;
        }

        /// <summary>
        /// The previous label is taken from the fiscal year's start date and the current label from
        /// the as-of date. Both get the same literal prefix and are formatted with DaqiqFormats.
        /// </summary>
        private (string previous, string current) BuildPeriodLabels(
            int currentFiscalYearId, DateTime currentAsOfDate)
        {
            return (
                "من " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(GetFiscalYearStart(currentFiscalYearId).Date),
                "من " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(currentAsOfDate.Date));
        }

        /// <summary>
        /// Provisions schedule with five amount columns: opening, charge, utilized, reversal
        /// released and closing. The opening and closing roles carry the period labels. The final
        /// total row lists the five state totals in that same column order.
        /// </summary>
        private DataTable BuildProvisionsSchedule(
            int currentFiscalYearId, DateTime currentAsOfDate, int costCenterId,
            bool hideZeroRows)
        {
            ProvisionsState state = new ProvisionsState();
            state.hideZeroRows = hideZeroRows;
            (string previous, string current) dateNote = BuildPeriodLabels(
                currentFiscalYearId, currentAsOfDate);
            state.dataTable = CreateScheduleTable(
                DisclosureExtendedKeys.ProvisionsPrefix,
                DisclosureExtendedKeys.NoteRevenueReversal,
                (DisclosureExtendedKeys.ColOpeningBalance, DisclosureExtendedKeys.RoleAsOf + dateNote.previous),
                (DisclosureExtendedKeys.ColProvisionCharge, DisclosureExtendedKeys.RoleProvisionCharge),
                (DisclosureExtendedKeys.ColProvisionUtilized, DisclosureExtendedKeys.RoleProvisionUtilized),
                (DisclosureExtendedKeys.ColReversalReleased, DisclosureExtendedKeys.RoleProvisionReversal),
                (DisclosureExtendedKeys.ColClosingBalance, DisclosureExtendedKeys.RoleAsOf + dateNote.current));
            state.dataTable.ExtendedProperties[DisclosureExtendedKeys.DateNote] =
                DisclosureExtendedKeys.DateNoteMerged;
            state.dataTable.ExtendedProperties[DisclosureExtendedKeys.FooterNote] =
                DisclosureExtendedKeys.ReversalResultsIn + RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionReversalRevenue.Title +
                DisclosureExtendedKeys.MaterialInThe + RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionReversalRevenue.Join("-") +
                DisclosureExtendedKeys.Dot;

            state.sort = 0;
            var families = RalveDor.AppReports.Common.UasStatementMap.Disclosures.Active(
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionLines).ToList();

            // With no active provision lines, the table holds one text row and no total row. This
            // happens even when hideZeroRows is true.
            if (families.Count == 0)
            {
                AddTextRow(state.dataTable, ref state.sort,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionsRoot.Join("-"),
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionsRoot.Title, 0,
                    DisclosureExtendedKeys.NoProvisionLinesNote);
                return state.dataTable;
            }

            // Balances are loaded once for the whole provisions root. Every family row and the
            // other-accounts row below read from this same state.moves.
            state.moves = LoadTrialBalanceRows(
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionsRoot.Prefixes,
                currentFiscalYearId, currentAsOfDate, costCenterId,
                BuildChartFamilyCondition(
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionReversalRevenue, -1),
                false);

            // The totals are zeroed here and read only after all AddProvisionRow calls, so the
            // total row reflects whatever those calls add.
            state.tOpen = 0m;
            state.tAdd = 0m;
            state.tUsed = 0m;
            state.totalReversals = 0m;
            state.tClose = 0m;
            foreach (var family in families)
                state.AddProvisionRow(family.Join("-"), family.Title, family.Prefixes);

            // حسابات المجدول غير الممثلة في أي فئة إفصاح تُعرض تحت تجميع في نهاية الجدول.
            state.covered = CollectChartPrefixes(families);
            // covered is assigned before this filter runs over the codes in moves. ToList fixes
            // the code list before AddProvisionRow runs again on the same state.
            var otherCodes = state.moves.Keys.Where(state.IsProvisionCode).ToList();
            if (otherCodes.Count > 0)
                state.AddProvisionRow(
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionsRoot.Join("-"),
                    DisclosureExtendedKeys.OtherAccountsPrefix +
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ProvisionsRoot.Title,
                    otherCodes);

            // The total row is always added on this path, even when hideZeroRows is true and every
            // total is zero. This differs from the receivables schedule, which returns null in
            // that case.
            AddAmountRow(state.dataTable, ref state.sort, string.Empty,
                DisclosureExtendedKeys.TotalRowLabel, depth: 0,
                DisclosureExtendedKeys.Rows.Total,
                state.tOpen, state.tAdd, state.tUsed, state.totalReversals, state.tClose);
            return state.dataTable;
        }

        /// <summary>
        /// Receivables allowance schedule, built from the allowance prefixes plus, when resolved,
        /// the write-off account from the posting-rule settings. Only this builder can discard the
        /// whole schedule when everything is zero.
        /// </summary>
        private DataTable BuildReceivablesSchedule(
            int currentFiscalYearId, DateTime currentAsOfDate, int costCenterId,
            bool hideZeroRows)
        {
            ReceivablesState state = new ReceivablesState();
            state.hideZeroRows = hideZeroRows;
            (string previous, string current) dateNote = BuildPeriodLabels(
                currentFiscalYearId, currentAsOfDate);
            state.dt = CreateScheduleTable(
                DisclosureExtendedKeys.ReceivablesPrefix,
                DisclosureExtendedKeys.NotesReceivables,
                (DisclosureExtendedKeys.ColOpeningBalance, DisclosureExtendedKeys.RoleAsOf + dateNote.previous),
                (DisclosureExtendedKeys.ColImpairmentCharge, DisclosureExtendedKeys.RoleImpairmentCharge),
                (DisclosureExtendedKeys.ColWriteOff, DisclosureExtendedKeys.RoleWriteOff),
                (DisclosureExtendedKeys.ColReversalReleased, DisclosureExtendedKeys.RoleReceivableReversal),
                (DisclosureExtendedKeys.ColClosingBalance, DisclosureExtendedKeys.RoleAsOf + dateNote.current));
            state.dt.ExtendedProperties[DisclosureExtendedKeys.DateNote] =
                DisclosureExtendedKeys.DateNoteMerged;
            state.dt.ExtendedProperties[DisclosureExtendedKeys.FooterNote] =
                DisclosureExtendedKeys.ReceivablesFooterNote;

            state.sort = 0;
            // When the allowance line is inactive, the list starts empty, and the resolved
            // write-off code may be the only row.
            var familyRows = new List<string>(
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance)
                ? RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Prefixes
                : new string[0]);
            // An unresolved or missing rule leaves wizardCode empty, and then nothing is added.
            // The code is trimmed so that stray spaces do not keep it from matching an existing
            // row.
            var wizardResolution = new PostingAccountSettingsService()
                .GetRuleResolution(PostingRuleCatalog.SubsidiaryOperatingWriteOff, 0, null, false);
            state.wizardCode = wizardResolution != null && wizardResolution.IsResolved
                ? (wizardResolution.EffectiveAccountCode ?? string.Empty).Trim()
                : string.Empty;
            // The code is added only if no existing prefix matches it through MatchesWizardCode.
            // Duplicate accounts therefore do not appear twice.
            bool wizardCodeAdded = state.wizardCode.Length > 0
                && !familyRows.Any(state.MatchesWizardCode);
            if (wizardCodeAdded)
                familyRows.Add(state.wizardCode);

            // With no prefixes at all, a single text row is returned, even when hideZeroRows is
            // true.
            if (familyRows.Count == 0)
            {
                AddTextRow(state.dt, ref state.sort, string.Empty,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Title, 0,
                    DisclosureExtendedKeys.NoPrefixes);
                return state.dt;
            }

            string roleCodes = DisclosureExtendedKeys.ReceivablesRoleCodes;
            // The role-code string's length is written with the invariant culture, so the digits
            // are the same whatever the UI culture is. The result is passed to
            // LoadTrialBalanceRows in the same argument position that the provisions builder uses
            // for its family condition.
            string familyRoleSuffix = DisclosureExtendedKeys.RoleImpairmentPrefix +
                roleCodes.Length.ToString(CultureInfo.InvariantCulture) +
                DisclosureExtendedKeys.RoleImpairmentPart +
                roleCodes.Replace(DisclosureExtendedKeys.CloseParen, DisclosureExtendedKeys.ListSeparator) +
                DisclosureExtendedKeys.CloseParen;
            state.moves = LoadTrialBalanceRows(
                familyRows, currentFiscalYearId, currentAsOfDate, costCenterId,
                familyRoleSuffix, false);

            state.tOpen = 0m;
            state.tCharge = 0m;
            state.totalWriteOffs = 0m;
            state.totalReversals = 0m;
            state.tClose = 0m;
            // The chart tree is used only to find display names. The balances come from
            // state.moves.
            Dictionary<string, ChartNode> chartTree = BuildChartTree(familyRows);
            foreach (string family in CollectChartPrefixes(familyRows))
            {
                ChartNode node;
                // A family whose node is missing, or whose node has a blank name, is shown under
                // the allowance title.
                string familyName = chartTree.TryGetValue(family, out node)
                    && !string.IsNullOrWhiteSpace(node.Name)
                        ? node.Name
                        : RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Title;
                // The reference label is appended only when the collected prefix equals the
                // trimmed write-off code exactly and that code was added here, not already
                // present.
                if (family == state.wizardCode && wizardCodeAdded)
                    familyName += DisclosureExtendedKeys.OperationalReferenceLabel;
                state.AddWizardRow(family, familyName, new[] { family });
            }

            // When hideZeroRows is set and every total rounds to zero, the whole schedule is
            // discarded and null is returned. GetMovementData passes that null on.
            if (hideZeroRows && IsNearZero(state.tOpen) && IsNearZero(state.tCharge)
                && IsNearZero(state.totalWriteOffs) && IsNearZero(state.totalReversals)
                && IsNearZero(state.tClose))
                return null;

            // The order here is opening, charge, write-offs, reversals and closing, which must
            // match the five amount columns created above.
            AddAmountRow(state.dt, ref state.sort, string.Empty,
                DisclosureExtendedKeys.TotalRowLabel, depth: 0,
                DisclosureExtendedKeys.Rows.Total,
                state.tOpen, state.tCharge, state.totalWriteOffs, state.totalReversals, state.tClose);
            return state.dt;
        }

        /// <summary>
        /// Dividends schedule with four amount columns: opening, paid during the period, share
        /// amount and closing. The state follows the same family, then other accounts, then total
        /// pattern as the provisions schedule.
        /// </summary>
        private DataTable BuildDividendsSchedule(
            int currentFiscalYearId, DateTime currentAsOfDate, int costCenterId,
            bool hideZeroRows)
        {
            BalanceSheetBuilder state = new BalanceSheetBuilder();
            state.hideZeroRows = hideZeroRows;
            (string previous, string current) dateNote = BuildPeriodLabels(
                currentFiscalYearId, currentAsOfDate);
            state.dataTable = CreateScheduleTable(
                DisclosureExtendedKeys.DividendsPrefix,
                DisclosureExtendedKeys.SiblingTitles,
                (DisclosureExtendedKeys.ColOpeningBalance, DisclosureExtendedKeys.RoleAsOf + dateNote.previous),
                (DisclosureExtendedKeys.ColPaidDuringPeriod, DisclosureExtendedKeys.RolePaid),
                (DisclosureExtendedKeys.ColShareAmount, DisclosureExtendedKeys.RoleShare),
                (DisclosureExtendedKeys.ColClosingBalance, DisclosureExtendedKeys.RoleAsOf + dateNote.current));
            state.dataTable.ExtendedProperties[DisclosureExtendedKeys.DateNote] =
                DisclosureExtendedKeys.DateNoteMerged;
            state.dataTable.ExtendedProperties[DisclosureExtendedKeys.FooterNote] =
                DisclosureExtendedKeys.DividendsFooterNote;

            state.sort = 0;
            var families = RalveDor.AppReports.Common.UasStatementMap.Disclosures.Active(
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.DividendLines).ToList();

            // With no active dividend lines, no share total is stored. GetDeclaredDistributions
            // checks for this case before it calls this builder.
            if (families.Count == 0)
            {
                AddTextRow(state.dataTable, ref state.sort,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.DividendsRoot.Join("-"),
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.DividendsRoot.Title, 0,
                    DisclosureExtendedKeys.DividendsDocOnly);
                return state.dataTable;
            }

            // Unlike provisions, dividends are loaded with no extra condition for the root
            // prefixes.
            state.moves = LoadTrialBalanceRows(
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.DividendsRoot.Prefixes,
                currentFiscalYearId, currentAsOfDate, costCenterId, null, false);

            state.tOpen = 0m;
            state.tPaid = 0m;
            state.tShare = 0m;
            state.tClose = 0m;
            foreach (var family in families)
                state.AddBalanceSheetRow(family.Join("-"), family.Title, family.Prefixes);

            state.covered = CollectChartPrefixes(families);
            var otherCodes = state.moves.Keys.Where(state.IsDividendCode).ToList();
            if (otherCodes.Count > 0)
                state.AddBalanceSheetRow(
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.DividendsRoot.Join("-"),
                    DisclosureExtendedKeys.OtherAccountsPrefix +
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.DividendsRoot.Title,
                    otherCodes);

            AddAmountRow(state.dataTable, ref state.sort, string.Empty,
                DisclosureExtendedKeys.TotalRowLabel, depth: 0,
                DisclosureExtendedKeys.Rows.Total,
                state.tOpen, state.tPaid, state.tShare, state.tClose);
            // The share total is stored rounded to 2 places, after the total row, and only on this
            // path. GetDeclaredDistributions and LinkMovementSheet read it from here.
            state.dataTable.ExtendedProperties[DisclosureExtendedKeys.ShareTotalAmount] =
                RoundAmount2(state.tShare);
            return state.dataTable;
        }

        /// <summary>
        /// Inventory note with a single value column. Every row goes through AddValueRow, and each
        /// row's text commentary is held in the extra binding column. Sections are added in a fixed
        /// order: policy header, cost used, write-down provision and method.
        /// </summary>
        private DataTable BuildInventorySchedule(
            int currentFiscalYearId, DateTime currentAsOfDate, int costCenterId,
            bool hideZeroRows)
        {
            DataTable dt = CreateScheduleTable(
                DisclosureExtendedKeys.InventoryMovementSuffix,
                DisclosureExtendedKeys.InventorySiblingTitles,
                (DisclosureExtendedKeys.InventoryValueColumn, DisclosureExtendedKeys.RoleCurrent));
            // The binding column comes after the value column. AddValueRow writes it by name, so
            // its position does not disturb the positional rule that AddAmountRow relies on.
            dt.Columns.Add(Localization2.UiStrings.BindingPropertyName(), typeof(string));
            dt.ExtendedProperties[DisclosureExtendedKeys.DateNote] =
                DisclosureExtendedKeys.InventoryPeriodNote;

            int sort = 0;
            CostPolicyState policyState = CostPolicyService.GetState();
            // With no amount and no formula, this row becomes a Section heading whose note shows
            // the current cost-policy name.
            AddValueRow(dt, ref sort, string.Empty,
                DisclosureExtendedKeys.InventoryChangeHeader, depth: 0, bold: false, amount: null,
                note: CostPolicyService.GetPolicyDisplayName(policyState.Policy), noteFormula: null);

            string[] costOfSales = CollectChartPrefixes(UasStatementMap.IncomeStatement.CostOfSales.Prefixes);
            string[] purchases = CollectChartPrefixes(UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts.Prefixes);
            // Without cost-of-sales prefixes, no balances are loaded. A leaf row is added that
            // carries only the coverage formula.
            if (costOfSales.Length == 0)
            {
                AddValueRow(dt, ref sort, string.Empty,
                    UasStatementMap.Disclosures.InventoryNoteCostOfSales.Title,
                    depth: 0, bold: false, amount: null,
                    note: null, noteFormula: DisclosureExtendedKeys.InventoryCoverageRow);
            }
            else
            {
                // Cost of sales and purchases are loaded together in one cached call, and the sums
                // below are taken from this single result.
                var inventoryMapping = LoadLedgerBalancesCached(
                    costOfSales.Concat(purchases),
                    currentFiscalYearId, currentAsOfDate, costCenterId,
                    true, false, true);
                decimal subsidiaryCost = SumBalances(
                    inventoryMapping, costOfSales, BalanceBasis.ProfitLoss);
                decimal subsidiaryPurchases = SumBalances(
                    inventoryMapping, purchases, BalanceBasis.ProfitLoss);
                // Any non-zero profit-and-loss balance under PeriodicPurchasePrefixes switches the
                // note to the purchases-plus-cost layout.
                bool hasPeriodicReversals = !IsNearZero(SumBalances(
                    inventoryMapping, PeriodicPurchasePrefixes, BalanceBasis.ProfitLoss));

                // The note names the purchases family as well as cost of sales only when periodic
                // reversals were found. Otherwise it names cost of sales alone.
                AddValueRow(dt, ref sort, string.Empty,
                    DisclosureExtendedKeys.InventoryCostUsed, depth: 0, bold: false, amount: null,
                    note: hasPeriodicReversals
                        ? DisclosureExtendedKeys.InventoryCostUsedWithReversals +
                            UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts.Join("-") +
                            DisclosureExtendedKeys.InventoryCostUsedReversalsTail +
                            RalveDor.AppReports.Common.UasStatementMap.IncomeStatement.CostOfSales.Join("-")
                        : DisclosureExtendedKeys.InventoryCostUsedFromCostOfSales + UasStatementMap.IncomeStatement.CostOfSales.Join("-"),
                    noteFormula: null);

                if (hasPeriodicReversals)
                {
                    // Example: purchases of 1000 and cost of -1000 give a combined value of 0. The
                    // three rows are still shown, because the condition below checks each part and
                    // not only the sum.
                    decimal combined = subsidiaryPurchases + subsidiaryCost;
                    // The three rows are hidden only when hideZeroRows is true and the sum and
                    // both parts are all near zero.
                    if (!hideZeroRows || !IsNearZero(combined) ||
                        !IsNearZero(subsidiaryPurchases) ||
                        !IsNearZero(subsidiaryCost))
                    {
                        AddValueRow(dt, ref sort, UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts.Join("-"),
                            DisclosureExtendedKeys.InventoryPurchases, depth: 1, bold: false, subsidiaryPurchases, note: null);
                        AddValueRow(dt, ref sort,
                            RalveDor.AppReports.Common.UasStatementMap.IncomeStatement.CostOfSales.Join("-"),
                            DisclosureExtendedKeys.InventoryCostOfSalesCurrent,
                            depth: 1, bold: false, subsidiaryCost, note: null);
                        AddValueRow(dt, ref sort, string.Empty,
                            UasStatementMap.Disclosures.InventoryNoteCostOfSales.Title,
                            depth: 0, bold: true, combined, note: null);
                    }

                    // The mismatch note is added only when the cost side is near zero and the
                    // fixed capital families show no change. It is added whatever hideZeroRows
                    // says.
                    if (IsNearZero(subsidiaryCost)
                        && !HasFixedCapitalChanges(currentFiscalYearId,
                            currentAsOfDate, costCenterId))
                    {
                        AddValueRow(dt, ref sort, string.Empty,
                            DisclosureExtendedKeys.InventoryNote, depth: 0, bold: false, amount: null,
                            note: DisclosureExtendedKeys.InventoryMappingMismatchRow);
                    }
                }
                else if (!hideZeroRows || !IsNearZero(subsidiaryCost))
                {
                    // Without periodic reversals, the cost of sales is one leaf row. It is hidden
                    // only when hideZeroRows is true and the cost is near zero.
                    AddValueRow(dt, ref sort,
                        RalveDor.AppReports.Common.UasStatementMap.IncomeStatement.CostOfSales.Join("-"),
                        UasStatementMap.Disclosures.InventoryNoteCostOfSales.Title,
                        depth: 0, bold: false, subsidiaryCost, note: null);
                }
            }

            if (UasStatementMap.Disclosures.IsActive(
                UasStatementMap.Disclosures.InventoryNoteWriteDownProvision))
            {
                bool hasReversal = UasStatementMap.Disclosures.IsActive(
                    UasStatementMap.Disclosures.InventoryNoteWriteDownReversal);
                // The six values are read by position from SumBalances on a credit-natural basis.
                // The loader's condition is built from the reversal family whether or not that
                // family is active.
                var (opening, credit, firstMovement, debit, secondMovement, closing) = SumBalances(
                    LoadTrialBalanceRows(
                        UasStatementMap.Disclosures.InventoryNoteWriteDownProvision.Prefixes,
                        currentFiscalYearId, currentAsOfDate, costCenterId,
                        BuildChartFamilyCondition(UasStatementMap.Disclosures.InventoryNoteWriteDownReversal, -1),
                        false),
                    UasStatementMap.Disclosures.InventoryNoteWriteDownProvision.Prefixes,
                    BalanceBasis.CreditNatural);
                string provisionCode = UasStatementMap.Disclosures.InventoryNoteWriteDownProvision.Join("-");
                var dates = BuildPeriodLabels(currentFiscalYearId, currentAsOfDate);

                // The net movement is the sum of the two movement parts. Only this sum, not each
                // part, enters the zero test below.
                decimal net = firstMovement + secondMovement;
                // Example: opening 0, closing 0, with a debit of 100 and a credit of 100, is not
                // all zero, so the block is still shown.
                bool allZero = IsNearZero(opening) && IsNearZero(net) &&
                               IsNearZero(debit) && IsNearZero(credit) &&
                               IsNearZero(closing);
                // When shown, the block always has the same five rows in order: opening, net
                // movement, debit, credit or net additions, and closing. Only the debit row's
                // content and the credit row's label depend on hasReversal.
                if (!hideZeroRows || !allZero)
                {
                    string provisionName = UasStatementMap.Disclosures.InventoryNoteWriteDownProvision.Title;
                    AddValueRow(dt, ref sort, provisionCode,
                        provisionName + Localization2.UiStrings.FieldSeparator() + dates.previous, depth: 0, bold: false, opening,
                        note: null);
                    AddValueRow(dt, ref sort, provisionCode,
                        DisclosureExtendedKeys.InventoryNetMovement, depth: 1, bold: false, net, note: null);
                    if (hasReversal)
                    {
                        AddValueRow(dt, ref sort, provisionCode,
                            DisclosureExtendedKeys.InventoryDebit,
                            depth: 1, bold: false, debit, note: null);
                    }
                    else
                    {
                        // Without an active reversal family, the debit row gets no amount and only
                        // a formula note. The formula makes it a Leaf row, not a Section row.
                        AddValueRow(dt, ref sort, provisionCode,
                            DisclosureExtendedKeys.InventoryDebit,
                            depth: 1, bold: false, amount: null, note: null,
                            noteFormula: DisclosureExtendedKeys.DebitSplitOnlyNote +
                                UasStatementMap.Disclosures.InventoryNoteWriteDownReversal.Join("-") +
                                DisclosureExtendedKeys.DebitSplitOnlyTail);
                    }
                    // The credit amount is shown either way. Its label is credit when the reversal
                    // family is active and net additions when it is not.
                    AddValueRow(dt, ref sort, provisionCode,
                        hasReversal ? DisclosureExtendedKeys.InventoryCredit : DisclosureExtendedKeys.InventoryNetAdditions,
                        depth: 1, bold: false, credit, note: null);
                    AddValueRow(dt, ref sort, provisionCode,
                        provisionName + Localization2.UiStrings.FieldSeparator() + dates.current, depth: 0, bold: false, closing, note: null);
                }
            }
            else
            {
                // When the provision family is inactive, a formula-only row replaces the whole
                // provision block, whatever hideZeroRows says.
                AddValueRow(dt, ref sort, string.Empty,
                    DisclosureExtendedKeys.InventoryWriteDown, depth: 0, bold: false, amount: null,
                    note: null, noteFormula: DisclosureExtendedKeys.NoProvisionFamilyNote);
            }

            // The method row is added last on every path, so the inventory table is never empty.
            AddValueRow(dt, ref sort, string.Empty,
                DisclosureExtendedKeys.InventoryMethodLabel, depth: 0, bold: false, amount: null,
                note: null, noteFormula: DisclosureExtendedKeys.InventoryMethodNote);
            return dt;
        }

        /// <summary>
        /// Reports whether the fixed capital inventory-change families moved during the period. It
        /// sums closing minus opening over each family and tests the result against the near-zero
        /// tolerance.
        /// </summary>
        private bool HasFixedCapitalChanges(
            int currentFiscalYearId, DateTime currentAsOfDate, int costCenterId)
        {
            var families = UasStatementMap.Disclosures.Active(
                UasStatementMap.Disclosures.FixedCapitalInventoryChangeLines).ToList();
            // With no active families there is nothing to compare, and the result is false. This
            // lets the mismatch note above appear.
            if (families.Count == 0) return false;
            var balances = LoadTrialBalanceRows(
                CollectChartPrefixes(families),
                currentFiscalYearId, currentAsOfDate, costCenterId, null, false);
            decimal sum = 0m;
            foreach (var family in families)
            {
                var totals = SumBalances(balances, family.Prefixes, BalanceBasis.BalanceSheet);
                // Item6 minus Item1 uses the same positions that the inventory code names closing
                // and opening. Example: one family goes from 500 to 700 (+200) and another from
                // 300 to 100 (-200). The sum is 0, so offsetting changes count as no change.
                sum += totals.Item6 - totals.Item1;
            }
            return !IsNearZero(sum);
        }

        /// <summary>
        /// Only these two kinds count as sign-off schedules.
        /// </summary>
        private static bool IsSignOffSchedule(DisclosureReportKind kind)
        {
            return kind == DisclosureReportKind.RelatedPartiesSchedule ||
                   kind == DisclosureReportKind.StatementApprovalSchedule;
        }

        private DataTable BuildSignOffScheduleTable(
            DisclosureDefinition definition, int currentFiscalYearId,
            int? previousFiscalYearId, DateTime currentAsOfDate,
            DateTime? previousAsOfDate, int costCenterId, bool useManualPrevious)
        {
            // Statement approval ignores the previous period, the cost center and useManualPrevious.
            // definition is dereferenced without a null check.
            if (definition.Kind == DisclosureReportKind.StatementApprovalSchedule)
                return BuildDisclosureTable(currentFiscalYearId, currentAsOfDate);
            // Every other kind, including related parties, goes to the statement table with all
            // period, cost-center and manual-previous arguments passed through unchanged.
            return BuildStatementTable(
                currentFiscalYearId, previousFiscalYearId, currentAsOfDate,
                previousAsOfDate, costCenterId, useManualPrevious);
        }

    }
}
