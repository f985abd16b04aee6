/*
 * Assembles a fiscal year's disclosure table for a report date and holds the helpers and data
 * shapes that the other ledger schedules share. BuildDisclosureTable reads the year's dates,
 * closed flag and note, the company details, the contact settings and the currency, then writes
 * header and description rows. Every row it writes draws from one sort counter. The rows are
 * converted to a DataTable whose extended properties record whether the statement is incomplete.
 * The static helpers turn ledger snapshots and balance dictionaries into matrix rows, running
 * totals and per-bucket sums, keyed by ordinal prefix matching on account codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Query helper on this instance; BuildDisclosureTable uses it to read the fiscal-year row.
        /// </summary>
        private readonly DatabaseAccess database = new DatabaseAccess();
        private readonly int _closingRegHeadType = DaqiqRegHeadKinds.Closing;
        /// <summary>
        /// Keys compare ordinally, so two keys that differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, FinancialComparisonSourceResult> _comparisonSourceCache
            = new(StringComparer.Ordinal);
        /// <summary>
        /// Outer and inner lookups are both string-keyed. The outer one compares ordinally, like
        /// the comparison cache above.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, AccountBalance>> _fullLedgerSliceCache
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Invariant culture, for formatting or parsing that must not change with the user's
        /// regional settings.
        /// </summary>
        private static readonly CultureInfo InvCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Seven entries, in the same order as the first item of each UsageRows tuple. Change both
        /// lists together.
        /// </summary>
        private static readonly string[] UsageFields = new string[]
        {
            Localization2.UiStrings.dEm(),
            Localization2.UiStrings.dEN(),
            Localization2.UiStrings.dEn(),
            Localization2.UiStrings.dEO(),
            Localization2.UiStrings.dEo(),
            Localization2.UiStrings.dEP(),
            Localization2.UiStrings.dEp()
        };

        /// <summary>
        /// Six family field names, kept in a fixed order.
        /// </summary>
        private static readonly string[] FamilyFields = new string[]
        {
            Localization2.UiStrings.BfA(),
            Localization2.UiStrings.BGn(),
            Localization2.UiStrings.Bff(),
            Localization2.UiStrings.Bgg(),
            Localization2.UiStrings.Bfg(),
            Localization2.UiStrings.BxE()
        };

        /// <summary>
        /// Each tuple's first item is the UsageFields entry at the same index, and two further
        /// strings go with it. Adding a row here without adding it to UsageFields breaks that
        /// pairing.
        /// </summary>
        private static readonly (string, string, string)[] UsageRows = new (string, string, string)[]
        {
            (Localization2.UiStrings.dEm(), Localization2.UiStrings.cYi(), Localization2.UiStrings.DoV()),
            (Localization2.UiStrings.dEN(), Localization2.UiStrings.cYK(), Localization2.UiStrings.Dov()),
            (Localization2.UiStrings.dEn(), Localization2.UiStrings.DoW(), Localization2.UiStrings.Dow()),
            (Localization2.UiStrings.dEO(), Localization2.UiStrings.dhj(), Localization2.UiStrings.dhK()),
            (Localization2.UiStrings.dEo(), Localization2.UiStrings.Doy(), Localization2.UiStrings.dhk()),
            (Localization2.UiStrings.dEP(), Localization2.UiStrings.CAE(), Localization2.UiStrings.du()),
            (Localization2.UiStrings.dEp(), Localization2.UiStrings.DpX(), Localization2.UiStrings.dhL())
        };

        /// <summary>
        /// Static and compiled, so the pattern is built once per type and reused on every match.
        /// </summary>
        private static readonly Regex AssetAmountColumnPattern = new Regex(Localization2.UiStrings.dhl(), RegexOptions.Compiled);

        /// <summary>
        /// Two prefix strings, held together for prefix checks.
        /// </summary>
        private static readonly string[] PeriodicPurchasePrefixes = new string[]
        {
            Localization2.UiStrings.dhM(),
            Localization2.UiStrings.dhm()
        };

        /// <summary>
        /// Builds the going-concern style disclosure. When fiscalYearId is zero or negative, no
        /// year is queried: dates stay null, the year counts as closed and no period line is
        /// written. The statement record is loaded either way and supplies the authorisation,
        /// going-concern and subsequent-events text.
        /// </summary>
        private DataTable BuildDisclosureTable(int fiscalYearId, DateTime reportDate)
        {
            // CreateHeaderRow takes the counter by ref and AddDescriptionRows uses the same field,
            // so headers and description lines share one sort sequence in the order they are
            // added.
            DescriptionRowBuilder builder = new DescriptionRowBuilder();
            builder.rows = new List<MatrixDisclosureRow>();
            builder.sort = 0;
            FiscalYearStatementRecord statement = FiscalYearStatementService.Load(database, fiscalYearId);
            // Starts as closed, so a missing year row produces the closed-year wording and
            // defaults.
            bool isClosed = true;
            DateTime? startDate = null;
            DateTime? endDate = null;
            string yearNote = string.Empty;

            if (fiscalYearId > 0)
            {
                DataTable yearTable = new DataTable();
                database.GetData(Localization2.UiStrings.dHV(), new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearId }
                }, yearTable);
                // Only the first returned row is read. With no row, every value keeps its default.
                if (yearTable.Rows.Count > 0)
                {
                    DataRow yearRow = yearTable.Rows[0];
                    // Date drops the time part, so the span check below compares whole days.
                    startDate = Convert.ToDateTime(yearRow[Localization2.UiStrings.gX()]).Date;
                    endDate = Convert.ToDateTime(yearRow[Localization2.UiStrings.gY()]).Date;
                    // Any nonzero flag value counts as closed.
                    isClosed = Convert.ToInt32(yearRow[Localization2.UiStrings.gZ()]) != 0;
                    // The null fallback keeps yearNote a string even if the conversion yields
                    // null, and Trim drops padding.
                    yearNote = (Convert.ToString(yearRow[Localization2.UiStrings.DhB()]) ?? string.Empty).Trim();
                }
            }

            // Bound to the builder instance, so each call appends rows and advances builder.sort.
            Action<string> addDescription = new Action<string>(builder.AddDescriptionRows);
            CompanyInfo company = new CompanyInfo();
            company.Data_Get();
            // A null setting or a null result collapses to an empty string, so the blank checks
            // below treat it as absent.
            string primaryContact = MelroliaSettingsService.GetString(Localization2.UiStrings.Jl(), string.Empty)?.Trim() ?? string.Empty;
            string secondaryContact = MelroliaSettingsService.GetString(Localization2.UiStrings.JM(), string.Empty)?.Trim() ?? string.Empty;
            string additionalInfo = MelroliaSettingsService.GetString(Localization2.UiStrings.Jm(), string.Empty)?.Trim() ?? string.Empty;
            string currencyName = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
            int decimals = MelroliaDecimalPrecision.BaseCurrencyDecimals;

            builder.rows.Add(CreateHeaderRow(ref builder.sort, Localization2.UiStrings.dHv()));
            // The company line is written only when a name exists. The activity is appended only
            // when it is non-blank.
            if (!string.IsNullOrWhiteSpace(company.CompanyName))
            {
                addDescription(Localization2.UiStrings.dHW() + company.CompanyName.Trim()
                    + (!string.IsNullOrWhiteSpace(company.Activity) ? Localization2.UiStrings.dHw() + company.Activity.Trim() : string.Empty));
            }

            // Written when either the address or the phone exists. A blank address with a phone
            // puts the FR text in the address slot.
            if (!string.IsNullOrWhiteSpace(company.Address) || !string.IsNullOrWhiteSpace(company.Phone))
            {
                addDescription(Localization2.UiStrings.dHX()
                    + (string.IsNullOrWhiteSpace(company.Address) ? Localization2.UiStrings.FR() : company.Address.Trim())
                    + (!string.IsNullOrWhiteSpace(company.Phone) ? Localization2.UiStrings.dHx() + company.Phone.Trim() : string.Empty));
            }

            // The Ddt separator appears only when both contacts are present. With only the primary
            // contact, the line is dHy() followed by that contact.
            if (!string.IsNullOrWhiteSpace(secondaryContact) || !string.IsNullOrWhiteSpace(primaryContact))
            {
                addDescription((!string.IsNullOrWhiteSpace(secondaryContact) ? Localization2.UiStrings.dHY() + secondaryContact : string.Empty)
                    + (!string.IsNullOrWhiteSpace(secondaryContact) && !string.IsNullOrWhiteSpace(primaryContact) ? Localization2.UiStrings.Ddt() : string.Empty)
                    + (!string.IsNullOrWhiteSpace(primaryContact) ? Localization2.UiStrings.dHy() + primaryContact : string.Empty));
            }

            if (!string.IsNullOrWhiteSpace(additionalInfo))
            {
                addDescription(Localization2.UiStrings.dHZ() + additionalInfo);
            }

            // Always written. With zero decimals the fixed dha text is used; otherwise dhA is
            // formatted with the decimal count, e.g. 2.
            addDescription(Localization2.UiStrings.dHz() + currencyName
                + (decimals == 0 ? Localization2.UiStrings.dha() : string.Format(Localization2.UiStrings.dhA(), decimals)));

            if (startDate.HasValue && endDate.HasValue)
            {
                // Only spans longer than 366 days get the period line. A 365- or 366-day year adds
                // nothing, while a 400-day span adds the line with both dates and any year note.
                if ((endDate.Value - startDate.Value).TotalDays > 366d)
                {
                    addDescription(Localization2.UiStrings.dhB() + FiscalYearStatementService.Fmt(startDate.Value)
                        + Localization2.UiStrings.aYe() + FiscalYearStatementService.Fmt(endDate.Value)
                        + (!string.IsNullOrWhiteSpace(yearNote) ? Localization2.UiStrings.dhb() + yearNote : string.Empty)
                        + Localization2.UiStrings.El());
                }
            }

            // The header text and the two defaults below all switch on the closed flag.
            builder.rows.Add(CreateHeaderRow(ref builder.sort, isClosed ? Localization2.UiStrings.dhc() : Localization2.UiStrings.dhC()));
            // The default applies only when the statement has no authorised date. For an open year
            // it is today's formatted date plus the dhD suffix.
            string defaultIssueDate = isClosed
                ? Localization2.UiStrings.dhd()
                : FiscalYearStatementService.Fmt(DateTime.Today) + Localization2.UiStrings.dhD();
            string defaultAuthority = isClosed ? Localization2.UiStrings.dhe() : Localization2.UiStrings.dhE();
            // Values stored on the statement take precedence over the closed/open defaults.
            addDescription(Localization2.UiStrings.dhF()
                + (statement.AuthorisedForIssueDate.HasValue ? FiscalYearStatementService.Fmt(statement.AuthorisedForIssueDate.Value) : defaultIssueDate));
            addDescription(Localization2.UiStrings.dhf()
                + (string.IsNullOrWhiteSpace(statement.AuthorisedBy) ? defaultAuthority : statement.AuthorisedBy));
            // The authority note line is skipped when the note is blank.
            if (!string.IsNullOrWhiteSpace(statement.AuthorityNote))
            {
                addDescription(Localization2.UiStrings.dhG() + statement.AuthorityNote);
            }

            builder.rows.Add(CreateHeaderRow(ref builder.sort, Localization2.UiStrings.dhg()));
            addDescription(FiscalYearStatementService.GoingConcernLine(statement, true, isClosed));
            // This header embeds the formatted report date between two fixed strings.
            builder.rows.Add(CreateHeaderRow(ref builder.sort,
                Localization2.UiStrings.dhH() + FiscalYearStatementService.Fmt(reportDate) + Localization2.UiStrings.dhh()));
            addDescription(FiscalYearStatementService.SubsequentEventsText(statement, isClosed));

            DataTable table = MatrixDisclosureDataTableFactory.ToDataTable(builder.rows, new string[0], Localization2.UiStrings.ddB());
            IList<string> incompleteReasons = FiscalYearStatementService.IncompleteReasons(statement, reportDate, isClosed);
            // DLi is always set to true. dhI reflects whether any incomplete reasons were found.
            table.ExtendedProperties[Localization2.UiStrings.DLi()] = true;
            table.ExtendedProperties[Localization2.UiStrings.dhI()] = incompleteReasons.Count > 0;
            // The mm message lists the reasons joined with the separator. Failing that, an open
            // year gets the dhJ message. A closed, complete year leaves mm unset.
            if (incompleteReasons.Count > 0)
            {
                table.ExtendedProperties[Localization2.UiStrings.mm()] =
                    Localization2.UiStrings.dhi() + string.Join(Localization2.UiStrings.ArabicWordsSeparator(), incompleteReasons);
            }
            else if (!isClosed)
            {
                table.ExtendedProperties[Localization2.UiStrings.mm()] = Localization2.UiStrings.dhJ();
            }

            return table;
        }

        /// <summary>
        /// Sums the selected figure over the open dictionary's values; the close collection is
        /// enumerated directly.
        /// </summary>
        private static decimal SumOpenBalances(Func<ProjectLedgerFigures, decimal> selector, ref LedgerSnapshot snapshot)
            => snapshot.open.Values.Sum(selector);

        private static decimal SumCloseBalances(Func<ProjectLedgerFigures, decimal> selector, ref LedgerSnapshot snapshot)
            => snapshot.close.Sum(selector);

        /// <summary>
        /// Produces opening, closing and their difference. For example, opening 100 and closing 140
        /// give a change of 40. The row takes its sort number from snapshot.sort.
        /// </summary>
        private static MatrixDisclosureRow CreateSummaryRow(string description, Func<ProjectLedgerFigures, decimal> selector, [Optional] [DefaultParameterValue("LEAF")] string rowType, ref LedgerSnapshot snapshot)
        {
            decimal opening = SumOpenBalances(selector, ref snapshot);
            decimal closing = SumCloseBalances(selector, ref snapshot);
            return CreateMatrixRow(ref snapshot.sort, string.Empty, description, rowType, new KeyValuePair<string, decimal?>[]
            {
                MakeValueEntry(Localization2.UiStrings.ddN(), opening),
                MakeValueEntry(Localization2.UiStrings.bpP(), closing),
                MakeValueEntry(Localization2.UiStrings.cHo(), closing - opening)
            });
        }

        /// <summary>
        /// Only the closing column carries a value. The opening and change columns are null, so
        /// they stay empty instead of showing zero.
        /// </summary>
        private static MatrixDisclosureRow CreateAmountRow(string description, decimal amount, [Optional] [DefaultParameterValue("LEAF")] string rowType, ref LedgerSnapshot snapshot)
            => CreateMatrixRow(ref snapshot.sort, string.Empty, description, rowType, new KeyValuePair<string, decimal?>[]
            {
                MakeValueEntry(Localization2.UiStrings.ddN(), default(decimal?)),
                MakeValueEntry(Localization2.UiStrings.bpP(), amount),
                MakeValueEntry(Localization2.UiStrings.cHo(), default(decimal?))
            });

        /// <summary>
        /// Reads amounts[0..3], so at least four values are needed. When every value is zero,
        /// neither a row nor any totals are added. For amounts 500, 200, 50, 30 the columns are
        /// 500, 200, 300, 50, 30, 320.
        /// </summary>
        private static void AddSectionRows(string guideNo, string description, decimal[] amounts, ref MatrixBuildState state)
        {
            if (amounts.All(value => value == 0))
                return;

            state.rows.Add(CreateMatrixRow(ref state.sort, guideNo, description, Localization2.UiStrings.DSv(), new KeyValuePair<string, decimal?>[]
            {
                MakeValueEntry(Localization2.UiStrings.ddJ(), amounts[0]),
                MakeValueEntry(Localization2.UiStrings.ddI(), amounts[1]),
                MakeValueEntry(Localization2.UiStrings.dEw(), amounts[0] - amounts[1]),
                MakeValueEntry(Localization2.UiStrings.dEX(), amounts[2]),
                MakeValueEntry(Localization2.UiStrings.dEx(), amounts[3]),
                MakeValueEntry(Localization2.UiStrings.CUd(), amounts[0] - amounts[1] + amounts[2] - amounts[3])
            }));

            // state.total needs at least four slots. Only the four raw amounts are added, not the
            // derived columns.
            for (int index = 0; index < 4; index++)
                state.total[index] += amounts[index];
        }

        /// <summary>
        /// Groups balances whose code starts with lineCode under the parent code at targetLevel,
        /// after the basis sign is applied. isCurrent selects which half of the (current, previous)
        /// pair grows, so calling once per period fills both halves. A null dictionary adds
        /// nothing.
        /// </summary>
        private static void AccumulateBuckets(Dictionary<string, AccountBalance> balances, bool isCurrent, ref BucketAccumulationContext context)
        {
            if (balances is null)
            {
                return;
            }

            foreach (KeyValuePair<string, AccountBalance> entry in balances)
            {
                if (entry.Key.StartsWith(context.lineCode, StringComparison.Ordinal))
                {
                    string bucketCode = FindParentCode(entry.Key, context.lineCode, context.targetLevel, context.ledger.Tree);
                    decimal amount = ApplyBalanceBasisSign(context.ledger.Kind, entry.Value.AccountType, entry.Value.Raw);
                    (decimal current, decimal previous) = context.buckets.TryGetValue(bucketCode, out (decimal, decimal) existing) ? existing : (0m, 0m);
                    context.buckets[bucketCode] = isCurrent ? (current + amount, previous) : (current, previous + amount);
                }
            }
        }

        /// <summary>
        /// Totals sign-adjusted balances that fall under some root prefix but under no covered
        /// prefix. With roots {"1"} and covered {"11"}, code "12" counts and "115" does not. A null
        /// dictionary gives 0.
        /// </summary>
        private static decimal SumUncoveredBalances(Dictionary<string, AccountBalance> balances, ref FamilyContext context)
        {
            decimal total;
            total = 0m;
            if (balances is null)
            {
                return total;
            }
            using (Dictionary<string, AccountBalance>.Enumerator enumerator = balances.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, AccountBalance> entry;
                    entry = enumerator.Current;
                    if (context.rootPrefixes.Any(prefix => entry.Key.StartsWith(prefix, StringComparison.Ordinal)) && !context.covered.Any(prefix => entry.Key.StartsWith(prefix, StringComparison.Ordinal)))
                    {
                        total += ApplyBalanceBasisSign(context.ledger.Kind, entry.Value.AccountType, entry.Value.Raw);
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// Reads the column by name and passes the cell to ToDecimalOrZero for conversion.
        /// </summary>
        internal static decimal GetDecimalValue(DataRow row, string column)
            => ToDecimalOrZero(row[column]);

        /// <summary>
        /// The family must be active in the disclosure map. Because of short-circuiting, Matches
        /// runs only for active families.
        /// </summary>
        internal static bool IsFamilyMatch(ChartFamily family, string code)
            => UasStatementMap.Disclosures.IsActive(family) && family.Matches(code);

        /// <summary>
        /// Pre-increments the counter, so a counter at 4 gives this heading sort order 5 and is
        /// left at 5. The row is bold and has no guide number.
        /// </summary>
        private static void AddHeadingRow(string description, ref DisclosureRowState state)
        {
            List<MatrixDisclosureRow> rows = state.Rows;
            int sortOrder = state.SortCounter + 1;
            state.SortCounter = sortOrder;
            rows.Add(new MatrixDisclosureRow { GuideNo = string.Empty, Description = description, SortOrder = sortOrder, RowType = Localization2.UiStrings.Dff(), IsBold = true });
        }

        /// <summary>
        /// The rows of the going-concern disclosure and their running sort order. Each non-blank line
        /// of a text becomes one plain description row.
        /// </summary>
        private sealed class DescriptionRowBuilder
        {
            /// <summary>
            /// Must be assigned before AddDescriptionRows runs; BuildDisclosureTable sets it right
            /// after construction.
            /// </summary>
            public List<MatrixDisclosureRow> rows;
            public int sort;

            public void AddDescriptionRows(string text)
            {
                // Null text adds nothing. The text splits on CRLF or LF, blank lines are skipped
                // and each kept line is trimmed, which also strips any stray carriage return.
                foreach (string line in (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    rows.Add(CreateMatrixRow(ref sort, string.Empty, line.Trim(), MatrixDisclosureDataTableFactory.DetailRowType));
                }
            }
        }

        private sealed class AccountLine
        {
            public string Code { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// One asset-schedule column. It names its header, gross, accumulated and
        /// depreciation-expense account codes and may group child fields.
        /// </summary>
        private sealed class AllocationField
        {
            public string FieldName { get; set; }

            public string HeaderCode { get; set; }

            public string HeaderName { get; set; }

            public string GrossCode { get; set; }

            public string AccumulatedCode { get; set; }

            public string DepExpenseCode { get; set; }

            /// <summary>
            /// Starts as an empty list, so a new field is not an aggregate until children are
            /// added.
            /// </summary>
            public List<string> ChildFieldNames { get; set; } = new();

            public bool NonDepreciable { get; set; }

            public bool AllowResidualAccumulated { get; set; }

            /// <summary>
            /// Residual depreciation is off by default, while impairment allocation is on by
            /// default.
            /// </summary>
            public bool AllowResidualDepreciation { get; set; } = false;

            public bool AllowImpairmentAllocation { get; set; } = true;

            /// <summary>
            /// True only for a non-null list with at least one child name. A null list counts as
            /// not aggregate.
            /// </summary>
            public bool IsAggregate => ChildFieldNames is { Count: > 0 };
        }

        /// <summary>
        /// Describes one asset schedule: its columns, total column, root account codes and row
        /// labels. Impairment rows are included by default; the other flags start false.
        /// </summary>
        private sealed class AssetScheduleSpec
        {
            public string Code { get; set; }

            public string ReportTitle { get; set; }

            public List<AllocationField> Columns { get; set; } = new();

            public string TotalFieldName { get; set; }

            public string TotalHeaderCode { get; set; }

            public string TotalHeaderName { get; set; }

            public string RootAccumulatedCode { get; set; }

            public string RootImpairmentCode { get; set; }

            public string RootDepExpenseCode { get; set; }

            public bool IncludeImpairmentRows { get; set; } = true;

            public bool IncludeAccumulatedDecreaseRow { get; set; }

            public string AccumulatedDecreaseLabel { get; set; }

            public string AccumulatedOpenLabel { get; set; }

            public string PeriodExpenseLabel { get; set; }

            public string AccumulatedCloseLabel { get; set; }

            public bool UseCumulativeExpenseAsAccumulated { get; set; }

            public string ImpairmentOpenLabel { get; set; }

            public string ImpairmentCloseLabel { get; set; }
        }

        private sealed class AccountBalance
        {
            public string Code { get; set; }

            public string Name { get; set; }

            public string AccountType { get; set; }

            /// <summary>
            /// Signed balance. BalancePair reads values above zero as debit and values below zero
            /// as credit.
            /// </summary>
            public decimal Raw { get; set; }
        }

        private sealed class TrialBalanceRow
        {
            public string Code { get; set; }

            public string Name { get; set; }

            public string AccountType { get; set; }

            public decimal OpenRaw { get; set; }

            public decimal Debit { get; set; }

            public decimal Credit { get; set; }

            public decimal CounterDebit { get; set; }

            public decimal CounterCredit { get; set; }

            /// <summary>
            /// Debits raise the balance and credits lower it. For example, open 100, debit 50,
            /// counter debit 10, credit 30 and counter credit 5 close at 125.
            /// </summary>
            public decimal CloseRaw => OpenRaw + Debit + CounterDebit - Credit - CounterCredit;
        }

        /// <summary>
        /// One chart-of-accounts entry with its depth level.
        /// </summary>
        private sealed class ChartNode
        {
            public string Code { get; set; }

            public string Name { get; set; }

            public int Level { get; set; }
        }

        /// <summary>
        /// Current and previous balances together with the chart tree and the balance basis.
        /// AccumulateBuckets reads the tree and basis through its context.
        /// </summary>
        private sealed class BalancePair
        {
            public Dictionary<string, AccountBalance> Current { get; set; }

            public Dictionary<string, AccountBalance> Previous { get; set; }

            public Dictionary<string, ChartNode> Tree { get; set; }

            public BalanceBasis Kind { get; set; }

            /// <summary>Debit balances (Raw above zero) and credit balances (Raw below zero, as a positive amount) of each period.</summary>
            public decimal CurrentDebitBalance => Sum(Current, true);
            public decimal PreviousDebitBalance => Sum(Previous, true);
            public decimal CurrentCreditBalance => Sum(Current, false);
            public decimal PreviousCreditBalance => Sum(Previous, false);

            /// <summary>
            /// A null dictionary gives 0 and null entries are skipped. Zero balances fall in
            /// neither side. For Raw values 40, -25 and 0, the debit sum is 40 and the credit sum
            /// is 25.
            /// </summary>
            private static decimal Sum(Dictionary<string, AccountBalance> balances, bool debit)
                => balances == null ? 0m : balances.Values.Where(b => b != null && (debit ? b.Raw > 0m : b.Raw < 0m)).Sum(b => debit ? b.Raw : -b.Raw);
        }

        private sealed class LedgerAccount
        {
            public int Id;
            public string Code;
            public string Name;
            public string AccountType;
            public string Kind;
            /// <summary>
            /// Case-insensitive match against two account-type values. A null AccountType yields
            /// false.
            /// </summary>
            public bool IsProfitLoss => string.Equals(AccountType, Localization2.UiStrings.BVp(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(AccountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Per-account flow totals. Sales and purchases are exposed net of their returns.
        /// </summary>
        private sealed class AccountFlows
        {
            public decimal SalesDebit;
            public decimal SaleReturnCredit;
            public decimal PurchaseCredit;
            public decimal PurchaseReturnDebit;
            public decimal Receipts;
            public decimal Payments;
            public decimal LoansGranted;
            public decimal LoansReceived;
            public decimal OtherRevenue;
            public decimal OtherExpense;
            public decimal KeyCompensation;

            /// <summary>
            /// Net of returns. For example, 1000 in sales debits less 150 in return credits gives
            /// 850.
            /// </summary>
            public decimal Sales => SalesDebit - SaleReturnCredit;

            /// <summary>
            /// Purchase credits less purchase-return debits, with the same netting as sales.
            /// </summary>
            public decimal Purchases => PurchaseCredit - PurchaseReturnDebit;
        }
    }
}
