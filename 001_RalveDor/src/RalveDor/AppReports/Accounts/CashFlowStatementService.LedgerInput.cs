/*
 * Builds the ledger-side input for the cash flow statement and checks the statement's opening cash
 * against the previous year. BuildStatementContext loads the active rules, orders them, derives
 * cash roots and FX account ids, and loads journal lines and, optionally, cash account balances
 * through the two SQL loaders. ValidateOpeningCash takes that context and the finished report and
 * compares the opening cash with either a manual snapshot total from SumCashBalance or the ledger
 * cash as printed, recording the source and figure in the diagnostic table. All queries go through
 * the shared database handle, and both loaders pass the same closing head type field as a
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        /// <summary>The database under the name this piece uses.</summary>
        private ClsDb database => _db;

        /// <summary>
        /// Returns without any check when there is no previous fiscal year. A mismatch must exceed
        /// 0.01 to be flagged: opening 1000.00 against ledger 999.98 gives diff 0.02, which adds
        /// one danger issue and the same text as a warning, while a diff of exactly 0.01 passes.
        /// </summary>
        private void ValidateOpeningCash(CashFlowInput context, CashFlowReport payload,
            List<FinancialStatementValidationIssue> issues, List<string> warnings, DataTable diagnosticTable)
        {
            int? previousYearId = ResolvePreviousFiscalYearId(context.FiscalYearId);
            if (!previousYearId.HasValue) return;
            DateTime previousYearEnd = GetFiscalYearEndDate(previousYearId.Value);

            // A manual snapshot, when one is defined, replaces the printed
            // ledger cash as the figure to compare against.
            var comparisonSources = new FinancialComparisonSourceService(database);
            FinancialComparisonSourceResult comparisonSource = comparisonSources.ResolvePreviousSource(
            context.FiscalYearId, null, null, context.CostCenterId);
            // The manual path needs all three conditions: Manual source, a previous year id and a
            // snapshot date. If any is missing, the printed ledger cash for previousYearId is used
            // instead.
            bool useManual = comparisonSource.Source == FinancialComparisonPreviousSource.Manual
            && comparisonSource.PreviousFiscalYearId.HasValue
            && comparisonSource.ManualSnapshotDate.HasValue;
            // On the manual path the balances year is ManualBalancesFiscalYearId when set, else
            // the comparison source's previous year, which need not equal the previousYearId
            // resolved above.
            decimal? ledgerCash = useManual
                    ? SumCashBalance(
                    comparisonSource.ManualBalancesFiscalYearId ?? comparisonSource.PreviousFiscalYearId.Value,
                    comparisonSource.ManualSnapshotDate.Value, context.CostCenterId, context.CashRoots)
                    : new FinancialStatementsCrossCheckService(database)
            .GetLedgerCashAsPrinted(previousYearId.Value, previousYearEnd, context.CostCenterId);
            // The source label is written before the null check, so the diagnostics name the
            // chosen source even when no figure could be found.
            diagnosticTable.ExtendedProperties[Localization2.UiStrings.dku()] = useManual
                ? Localization2.UiStrings.Dfo()
                : Localization2.UiStrings.DkM();
            // A null figure, for example from SumCashBalance catching an error, skips the
            // comparison and raises no issue.
            if (!ledgerCash.HasValue)
                return;

            diagnosticTable.ExtendedProperties[Localization2.UiStrings.dKp()] = ledgerCash.Value;

            // Only the report side goes through RoundForStatement; the ledger figure is used as
            // returned.
            decimal diff = RoundForStatement(payload.OpeningCash) - ledgerCash.Value;
            if (Math.Abs(diff) > 0.01m)
            {
                string msg = string.Format(Localization2.UiStrings.dkV(), RoundForStatement(payload.OpeningCash), ledgerCash.Value)
                + string.Format(Localization2.UiStrings.dkv(), RoundForStatement(diff));
                issues.Add(CreateDangerIssue(Localization2.UiStrings.dkW(), msg));
                warnings.Add(msg);
            }
        }

        /// <summary>
        /// Returns 0 when there are no usable roots, and null after logging any exception. Each
        /// row's raw balance is split into debit and credit by account type. Only positive net
        /// balances are summed, so rows netting 500 and -200 give 500. The total is rounded away
        /// from zero, so 10.005 becomes 10.01.
        /// </summary>
        private decimal? SumCashBalance(int fiscalYearId, DateTime asOf, int costCenterId, string[] roots)
        {
            try
            {
                // A null roots array counts as empty, and blank entries are dropped before
                // indexing, so parameter indices follow only the usable roots.
                string[] usableRoots = (roots ?? new string[0]).Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
                if (usableRoots.Length == 0)
                    return 0m;

                List<MySqlParameter> prms = new List<MySqlParameter>
                {
                    new MySqlParameter(Localization2.UiStrings.BdH(), MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter(Localization2.UiStrings.bgz(), MySqlDbType.Date) { Value = asOf.Date }
                };

                var rootClauses = new List<string>();
                for (int i = 0; i < usableRoots.Length; i++)
                {
                    // Each root gets its own parameter name built from a fixed prefix and its
                    // index. Roots ["A", "B"] give names ending in 0 and 1, so the clauses never
                    // share a parameter.
                    string n = Localization2.UiStrings.DYC() + i.ToString();
                    rootClauses.Add(Localization2.UiStrings.dkw() + n);
                    // The bound value is the root with a fixed suffix appended, not the bare root.
                    prms.Add(new MySqlParameter(n, MySqlDbType.VarChar) { Value = usableRoots[i] + Localization2.UiStrings.lh() });
                }

                string midClause = Localization2.UiStrings.EmptyValueText();
                // The cost center condition and its parameter are added together and only for a
                // positive id, keeping the SQL text and the parameter list in step.
                if (costCenterId > 0)
                {
                    midClause = Localization2.UiStrings.axl() + CostCenterHierarchyService.Condition(Localization2.UiStrings.DEx(), costCenterId, Localization2.UiStrings.BiI()) + Localization2.UiStrings.FieldSeparator();
                    prms.Add(new MySqlParameter(Localization2.UiStrings.BiI(), MySqlDbType.Int32) { Value = costCenterId });
                }

                string lq = Localization2.UiStrings.dkX() + string.Join(Localization2.UiStrings.MQ(), rootClauses) + Localization2.UiStrings.dCS()
                + midClause + Localization2.UiStrings.dkx();

                DataTable tbl = new DataTable();
                database.GetData(lq, prms.ToArray(), tbl);

                decimal total = 0m;
                foreach (DataRow r in tbl.Rows)
                {
                    // A DBNull balance counts as zero rather than failing the conversion.
                    decimal raw = r[Localization2.UiStrings.ad()] == DBNull.Value ? 0m : Convert.ToDecimal(r[Localization2.UiStrings.ad()]);
                    decimal d, c;
                    OpeningBalanceJournalService.ManualBalanceToDebitCredit(Convert.ToString(r[Localization2.UiStrings.eZ()]) ?? Localization2.UiStrings.EmptyValueText(), raw, out d, out c);
                    decimal bal = d - c;
                    // Negative balances (overdrafts) are not counted as cash.
                    if (bal > 0m)
                        total += bal;
                }
                return Math.Round(total, 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Localization2.UiStrings.dkY(), null, Localization2.UiStrings.dkt(), Localization2.UiStrings.dky());
                return null;
            }
        }

        /// <summary>
        /// Both ends of the range are shifted with the same year bounds. If the shifted end falls
        /// before the shifted start, the end is clamped to the start date, giving a one-day range
        /// rather than an inverted one.
        /// </summary>
        private void GetComparisonPeriod(int previousYearId, int targetYearId, DateTime from, DateTime to, out DateTime compFrom, out DateTime compTo)
        {
            DateTime prevStart = GetFiscalYearStartDate(previousYearId);
            DateTime prevEnd = GetFiscalYearEndDate(previousYearId);
            DateTime tgtStart = GetFiscalYearStartDate(targetYearId);
            DateTime tgtEnd = GetFiscalYearEndDate(targetYearId);

            compFrom = FinancialComparisonSourceService.ShiftToComparisonFiscalYear(from, prevStart, prevEnd, tgtStart, tgtEnd);
            compTo = FinancialComparisonSourceService.ShiftToComparisonFiscalYear(to, prevStart, prevEnd, tgtStart, tgtEnd);

            if (compTo.Date < compFrom.Date)
                compTo = compFrom.Date;
        }

        /// <summary>
        /// Resolves four posting settings keys and keeps only ids above zero, with duplicates
        /// collapsing in the set. On an exception it logs a warning and returns whatever ids were
        /// collected before the failure, possibly none.
        /// </summary>
        private static HashSet<int> GetFxAccountIds()
        {
            HashSet<int> result = new HashSet<int>();
            try
            {
                var settings = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
                string[] keys = { Localization2.UiStrings.dkZ(), Localization2.UiStrings.dkz(), Localization2.UiStrings.dLA(), Localization2.UiStrings.dLa() };
                foreach (string key in keys)
                {
                    int id = settings.ResolveAccount(key, 0, null);
                    if (id > 0)
                        result.Add(id);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogWarning(
                Localization2.UiStrings.dLB() + ex.Message,
                MelroliaErrorCategory.Accounting,
                Localization2.UiStrings.dLb(),
                null,
                Localization2.UiStrings.dkt(),
                Localization2.UiStrings.dLC(),
                Localization2.UiStrings.dLc());
            }
            return result;
        }

        /// <summary>
        /// Only a failure while loading rules is wrapped in InvalidOperationException; errors from
        /// the line or balance loaders propagate unchanged. Dates are cut to their day part before
        /// being stored and passed on.
        /// </summary>
        private CashFlowInput BuildStatementContext(int fiscalYearId, DateTime from, DateTime to, int costCenterId, bool withStates)
        {
            List<CashFlowRule> allRules;
            try
            {
                CashFlowRuleRepository repo = new CashFlowRuleRepository();
                allRules = repo.GetActiveRules(false, null);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Localization2.UiStrings.dLD(), ex);
            }

            // Rules are filtered, then ordered by priority, then by longer code first, then by id.
            // Among equal priorities the longer, more specific code comes first, and the id makes
            // the order repeatable.
            List<CashFlowRule> roleRules = allRules
                .Where(DelegateCache.Instance.IsSourceModuleMatch)
                .Where(DelegateCache.Instance.HasCashFlowBucket)
                .OrderBy(DelegateCache.Instance.GetRulePriority)
                .ThenByDescending(DelegateCache.Instance.GetRuleCodeLength)
                .ThenBy(DelegateCache.Instance.GetRuleId)
                .ToList();

            // RestrictedCashRules keeps roleRules' order. CashRoots is derived from all active
            // rules, not only the filtered ones. States is an empty list rather than null when
            // withStates is false.
            return new CashFlowInput
            {
                FiscalYearId = fiscalYearId,
                From = from.Date,
                To = to.Date,
                CostCenterId = costCenterId,
                AllRules = allRules,
                RoleRules = roleRules,
                RestrictedCashRules = roleRules.Where(DelegateCache.Instance.IsCashFlowBucketMatch).ToList(),
                CashRoots = CashFlowRuleRepository.CashRootPrefixesFromRules(allRules),
                FxAccountIds = GetFxAccountIds(),
                Lines = LoadCashFlowLines(fiscalYearId, from.Date, to.Date, costCenterId),
                States = withStates ? LoadCashAccountBalances(fiscalYearId, from.Date, to.Date, costCenterId) : new List<AccountBalance>()
            };
        }

        /// <summary>
        /// Probes the schema for three optional columns and selects only those that exist, using a
        /// fallback select when none do. The document type probe is repeated to pick both the
        /// expression and its alias, so the query runs on tables with or without that column.
        /// </summary>
        private List<JournalLine> LoadCashFlowLines(int fiscalYearId, DateTime from, DateTime to, int costCenterId)
        {
            List<string> metaCols = new List<string>();
            if (MelroliaSchemaProbeCache.ColumnExists(database, Localization2.UiStrings.aEa(), Localization2.UiStrings.dLd()))
                metaCols.Add(Localization2.UiStrings.dLE());
            if (MelroliaSchemaProbeCache.ColumnExists(database, Localization2.UiStrings.aEa(), Localization2.UiStrings.CRs()))
                metaCols.Add(Localization2.UiStrings.dLe());
            if (MelroliaSchemaProbeCache.ColumnExists(database, Localization2.UiStrings.aEa(), Localization2.UiStrings.bia()))
                metaCols.Add(Localization2.UiStrings.dLF());

            string metaSelect = metaCols.Count == 0
            ? Localization2.UiStrings.RP()
            : Localization2.UiStrings.dLf() + string.Join(Localization2.UiStrings.MQ(), metaCols) + Localization2.UiStrings.dLG();

            bool hasDocType = MelroliaSchemaProbeCache.ColumnExists(database, Localization2.UiStrings.aEa(), Localization2.UiStrings.CRs());
            string cloExpr = hasDocType ? Localization2.UiStrings.dLg() : Localization2.UiStrings.lQ();
            string cloAlias = hasDocType ? Localization2.UiStrings.dLh() : Localization2.UiStrings.dLH();

            string sql = Localization2.UiStrings.dLI() + cloExpr
            + Localization2.UiStrings.dLi() + metaSelect + Localization2.UiStrings.dLJ()
            + MelroliaRegHeadKinds.OpeningClause(Localization2.UiStrings.BDJ(), Localization2.UiStrings.bes()) + Localization2.UiStrings.dLj() + cloAlias + Localization2.UiStrings.dLK()
            + (costCenterId > 0 ? CostCenterHierarchyService.Condition(Localization2.UiStrings.dbH(), costCenterId, Localization2.UiStrings.bDW()) : Localization2.UiStrings.dLk()) + Localization2.UiStrings.gc()
            + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ())
            + Localization2.UiStrings.dLL();

            // The upper date parameter is to.Date plus one day: with to = 31 Mar the value sent is
            // 1 Apr. The cost center parameter is always supplied here, even when the cost center
            // condition is not added to the SQL.
            MySqlParameter[] prm = new MySqlParameter[]
            {
            new MySqlParameter(Localization2.UiStrings.azc(), MySqlDbType.Int32){ Value = fiscalYearId },
            new MySqlParameter(Localization2.UiStrings.cws(), MySqlDbType.DateTime){ Value = from.Date },
            new MySqlParameter(Localization2.UiStrings.dLl(), MySqlDbType.DateTime){ Value = to.Date.AddDays(1) },
            new MySqlParameter(Localization2.UiStrings.dLM(), MySqlDbType.Int32){ Value = _closingRegHeadType },
            new MySqlParameter(Localization2.UiStrings.bDW(), MySqlDbType.Int32){ Value = costCenterId }
            };

            DataTable tbl = new DataTable();
            database.GetData(sql, prm, tbl);

            // Null-safe helpers convert every column. A missing head date becomes
            // DateTime.MinValue, and each flag is true only when its value is exactly 1.
            List<JournalLine> rows = new List<JournalLine>(tbl.Rows.Count);
            foreach (DataRow r in tbl.Rows)
            {
                rows.Add(new JournalLine
                {
                    HeadId = ToSafeLong(r[Localization2.UiStrings.aEb()]),
                    HeadDate = r[Localization2.UiStrings.bBg()] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r[Localization2.UiStrings.bBg()]),
                    HeadType = ToSafeInt(r[Localization2.UiStrings.bes()]),
                    HeadNotes = ToSafeString(r[Localization2.UiStrings.bBH()]),
                    HeadStatus = ToSafeString(r[Localization2.UiStrings.bEl()]),
                    SourceDocType = ToSafeString(r[Localization2.UiStrings.CRs()]),
                    HeadIsFx = ToSafeInt(r[Localization2.UiStrings.dLm()]) == 1,
                    RegId = ToSafeLong(r[Localization2.UiStrings.cED()]),
                    RegNo = ToSafeInt(r[Localization2.UiStrings.bFU()]),
                    AccountId = ToSafeInt(r[Localization2.UiStrings.ey()]),
                    AccountCode = ToSafeString(r[Localization2.UiStrings.z()]),
                    AccountName = ToSafeString(r[Localization2.UiStrings.aa()]),
                    AccountType = ToSafeString(r[Localization2.UiStrings.eZ()]),
                    DMType = ToSafeInt(r[Localization2.UiStrings.CPs()]),
                    Debit = ToSafeDecimal(r[Localization2.UiStrings.WX()]),
                    Credit = ToSafeDecimal(r[Localization2.UiStrings.Ww()]),
                    CostCenterId = ToSafeInt(r[Localization2.UiStrings.adK()]),
                    RegNotes = ToSafeString(r[Localization2.UiStrings.Wx()]),
                    RegType = ToSafeString(r[Localization2.UiStrings.bFt()]),
                    HasMeta = ToSafeInt(r[Localization2.UiStrings.dLN()]) == 1,
                    CashFlowSection = ToSafeInt(r[Localization2.UiStrings.dLn()]),
                    CashFlowBucket = ToSafeString(r[Localization2.UiStrings.dLO()]),
                    IsNonCash = ToSafeInt(r[Localization2.UiStrings.dLo()]) == 1,
                    ExcludeFromCashFlow = ToSafeInt(r[Localization2.UiStrings.dLP()]) == 1,
                    AutoRuleCode = ToSafeString(r[Localization2.UiStrings.eM()])
                });
            }

            return rows;
        }

        /// <summary>
        /// Uses the same five parameters and date handling as LoadCashFlowLines. The journal and
        /// document type fragment dm1 is embedded four times in dm2, so a change to it affects
        /// every one of those places.
        /// </summary>
        private List<AccountBalance> LoadCashAccountBalances(int fiscalYearId, DateTime from, DateTime to, int costCenterId)
        {
            string fromJournalClause = MelroliaRegHeadKinds.OpeningClause(Localization2.UiStrings.CNk(), Localization2.UiStrings.bes());
            bool hasDocType = MelroliaSchemaProbeCache.ColumnExists(database, Localization2.UiStrings.aEa(), Localization2.UiStrings.CRs());
            string docTypeCol = Localization2.UiStrings.dLp() + (hasDocType ? Localization2.UiStrings.dLQ() : string.Empty);

            string dm1 = Localization2.UiStrings.dLq() + fromJournalClause + Localization2.UiStrings.dLR() + docTypeCol + Localization2.UiStrings.EU();
            string dm2 = Localization2.UiStrings.dLr() + dm1 + Localization2.UiStrings.dLS() + dm1 + Localization2.UiStrings.dLs() + dm1 + Localization2.UiStrings.dLT() + dm1 + Localization2.UiStrings.dLt();

            string sql = dm2
            + (costCenterId > 0 ? CostCenterHierarchyService.Condition(Localization2.UiStrings.dEu(), costCenterId, Localization2.UiStrings.bDW()) : Localization2.UiStrings.dLk()) + Localization2.UiStrings.dLU()
            + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.CNk())
            + Localization2.UiStrings.dLu();

            MySqlParameter[] prm = new MySqlParameter[]
            {
            new MySqlParameter(Localization2.UiStrings.azc(), MySqlDbType.Int32){ Value = fiscalYearId },
            new MySqlParameter(Localization2.UiStrings.cws(), MySqlDbType.DateTime){ Value = from.Date },
            new MySqlParameter(Localization2.UiStrings.dLl(), MySqlDbType.DateTime){ Value = to.Date.AddDays(1) },
            new MySqlParameter(Localization2.UiStrings.dLM(), MySqlDbType.Int32){ Value = _closingRegHeadType },
            new MySqlParameter(Localization2.UiStrings.bDW(), MySqlDbType.Int32){ Value = costCenterId }
            };

            DataTable tbl = new DataTable();
            database.GetData(sql, prm, tbl);

            List<AccountBalance> states = new List<AccountBalance>();
            foreach (DataRow r in tbl.Rows)
            {
                string code = ToSafeString(r[Localization2.UiStrings.z()]);
                // Rows without an account code are skipped, so they contribute no balance.
                if (string.IsNullOrWhiteSpace(code))
                    continue;
                // The opening balance is stored as debit minus credit, for example 300 debit and
                // 120 credit give 180. Period debit and credit stay separate.
                states.Add(new AccountBalance
                {
                    Code = code,
                    Name = ToSafeString(r[Localization2.UiStrings.aa()]),
                    OpeningDebitSigned = ToSafeDecimal(r[Localization2.UiStrings.dLV()]) - ToSafeDecimal(r[Localization2.UiStrings.dLv()]),
                    PeriodDebit = ToSafeDecimal(r[Localization2.UiStrings.dLW()]),
                    PeriodCredit = ToSafeDecimal(r[Localization2.UiStrings.dLw()])
                });
            }
            return states;
        }
    }
}
