/*
 * Builds the tables, rows and helper values behind the cash flow statement, and holds the private
 * model types its calculations pass around. ApplyCashTotals reads a closing date and then
 * per-account closing balances from MySQL for a fiscal year, narrowed to a cost center hierarchy
 * when one is given. It sums the balances under the balance-sheet cash prefixes, copies a source
 * table into the statement layout and writes that sum into two marked rows. AppendStatementRows
 * instead turns StatementLine objects, built by the header, amount and total factories, into rows
 * of the same layout. DelegateCache creates LINQ delegates on first use, binds them to one shared
 * instance and reuses them on later calls. Database values pass through the ToSafe helpers, which
 * turn null and DBNull into defaults.
 */
using RalveDor.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public static class CashFlowClassificationNoticeKeys
        {
            public const string IdsKey = nameof(IdsKey);
            public const string PartsKey = nameof(PartsKey);
            public const string Separator = nameof(Separator);
            public const string TypeKey = nameof(TypeKey);
            public const string TypeUnclassifiedWorkingCapital = nameof(TypeUnclassifiedWorkingCapital);
            public const string TypeWorkingCapitalHeadsMixed = nameof(TypeWorkingCapitalHeadsMixed);
        }
        public static class CashFlowExtendedProperties
        {
            public const string LedgerCashClosing = nameof(LedgerCashClosing);
        }
        /// <summary>
        /// Every value here comes from nameof, so renaming a constant also changes the string
        /// callers compare against.
        /// </summary>
        public static class CashFlowLineKeys
        {
            public const string CashBeginning = nameof(CashBeginning);
            public const string CashEnding = nameof(CashEnding);
            public const string NetFinancing = nameof(NetFinancing);
            public const string NetInvesting = nameof(NetInvesting);
            public const string NetOperating = nameof(NetOperating);
        }
        /// <summary>
        /// Copies every source row into a new table from CreateStatementTable, reading each column
        /// by the same name, so the source must carry all eight columns or the DataRow indexer
        /// throws. Text, sort order, flags and row type are copied through the ToSafe helpers, so
        /// null or DBNull cells become empty text, 0 or false.
        /// </summary>
        private DataTable CopyToStatementTable(DataTable source)
        {
            DataTable result = this.CreateStatementTable();
            foreach (DataRow sourceRow in source.Rows)
            {
                DataRow targetRow = result.NewRow();
                targetRow[Localization2.UiStrings.bpu()] = ToSafeString(sourceRow[Localization2.UiStrings.bpu()]);
                targetRow[Localization2.UiStrings.DgJ()] = ToSafeString(sourceRow[Localization2.UiStrings.DgJ()]);
                targetRow[Localization2.UiStrings.DGF()] = ToSafeString(sourceRow[Localization2.UiStrings.DGF()]);
                // The amount is not copied: it starts at 0 so that only the rows ApplyCashTotals
                // later picks up a value.
                targetRow[Localization2.UiStrings.Yh()] = 0m;
                targetRow[Localization2.UiStrings.bxt()] = ToSafeInt(sourceRow[Localization2.UiStrings.bxt()]);
                targetRow[Localization2.UiStrings.DGN()] = ToSafeBool(sourceRow[Localization2.UiStrings.DGN()]);
                targetRow[Localization2.UiStrings.DGn()] = ToSafeBool(sourceRow[Localization2.UiStrings.DGn()]);
                targetRow[Localization2.UiStrings.DFk()] = ToSafeString(sourceRow[Localization2.UiStrings.DFk()]);
                result.Rows.Add(targetRow);
            }
            return result;
        }

        /// <summary>
        /// Returns a statement-layout copy of source whose two cash rows hold the closing cash
        /// total, or null with no table built when no closing date or no balances are found.
        /// balanceDate reports the date the balances were read at, and callers must handle the null
        /// result.
        /// </summary>
        private DataTable ApplyCashTotals(DataTable source, int fiscalYearId, int costCenterId, out DateTime? balanceDate)
        {
            balanceDate = null;
            Dictionary<string, decimal> dictionary = LoadClosingBalances(fiscalYearId, costCenterId, out balanceDate);
            // Both tests are needed: a date can exist while the balance query returns no rows, and
            // that case must also yield null rather than a table of zeros.
            if (!balanceDate.HasValue || dictionary.Count == 0)
            {
                return null;
            }
            // Computed once, before the copy, and written into every matching row, so both cash
            // rows always show the same figure.
            decimal cashTotal = SumCashRoots(dictionary);
            DataTable dataTable = CopyToStatementTable(source);
            foreach (DataRow dataRow in dataTable.Rows)
            {
                string rowKey = ToSafeString(dataRow[Localization2.UiStrings.bpu()]);
                // Only rows keyed Crl() or CrM() receive the total; every other row keeps the 0
                // set during the copy. Example: balances under the cash prefixes of 800.00 and
                // 450.00 give 1,250.00 in both rows.
                if (rowKey == Localization2.UiStrings.Crl() || rowKey == Localization2.UiStrings.CrM())
                {
                    dataRow[Localization2.UiStrings.Yh()] = cashTotal;
                }
            }
            // Three extended properties travel with the table: Dfo() under Dfl(), the balance date
            // without its time part, and the cost center id, which is 0 or below when no cost
            // center filter was used.
            dataTable.ExtendedProperties[Localization2.UiStrings.Dfl()] = Localization2.UiStrings.Dfo();
            dataTable.ExtendedProperties[Localization2.UiStrings.dMy()] = balanceDate.Value.Date;
            dataTable.ExtendedProperties[Localization2.UiStrings.dMZ()] = costCenterId;
            return dataTable;
        }

        /// <summary>
        /// Sums the closing balances whose account codes MatchesRootedKey accepts against the
        /// balance-sheet cash prefixes from CashFlowRuleRepository, mapping each entry through
        /// ClampPositive, then rounds the sum once with RoundForStatement.
        /// </summary>
        private static decimal SumCashRoots(Dictionary<string, decimal> balances)
        {
            RootedKeyFilter filter = new RootedKeyFilter();
            filter.roots = CashFlowRuleRepository.GetBalanceSheetCashPrefixes();
            // The ?? assignment builds the delegate on the first call and stores it in the static
            // field, so later calls reuse the same instance.
            return RoundForStatement(balances.Where(filter.MatchesRootedKey).Sum(DelegateCache.BalanceAmount ?? (DelegateCache.BalanceAmount = DelegateCache.Instance.ClampPositive)));
        }

        /// <summary>
        /// Runs two queries: the first finds the balance date for the fiscal year, the second reads
        /// account balances at that date. It returns an ordinal-keyed map from account code to a
        /// signed, rounded balance, and the map is empty with balanceDate null when no date is
        /// found.
        /// </summary>
        private Dictionary<string, decimal> LoadClosingBalances(int fiscalYearId, int costCenterId, out DateTime? balanceDate)
        {
            balanceDate = null;
            // With a positive cost center the query gets an extra hierarchy condition wrapped in
            // axl() and FieldSeparator(); otherwise EmptyValueText is inserted and no cost center
            // filtering is applied.
            string headCondition = costCenterId > 0 ? Localization2.UiStrings.axl() + CostCenterHierarchyService.Condition(Localization2.UiStrings.adj(), costCenterId, Localization2.UiStrings.bDW()) + Localization2.UiStrings.FieldSeparator() : Localization2.UiStrings.EmptyValueText();
            // BuildCashParameters adds the bDW() parameter under the same costCenterId > 0 test
            // that added its placeholder above, so the SQL and its parameters stay in step.
            object dateValue = this.database.ExecuteScalar(Localization2.UiStrings.dIl() + headCondition + Localization2.UiStrings.axF(), BuildCashParameters(fiscalYearId, costCenterId));
            // No date means nothing to read, so the second query is never run.
            if (dateValue == null || dateValue == DBNull.Value)
            {
                return new Dictionary<string, decimal>(StringComparer.Ordinal);
            }
            // The time part is dropped so the Date parameter below and the extended property in
            // ApplyCashTotals both carry a plain date.
            balanceDate = Convert.ToDateTime(dateValue).Date;
            // Same hierarchy condition as the date query but built on the DEx() column, again
            // bound through the bDW() parameter.
            string balanceCondition = costCenterId > 0 ? Localization2.UiStrings.axl() + CostCenterHierarchyService.Condition(Localization2.UiStrings.DEx(), costCenterId, Localization2.UiStrings.bDW()) + Localization2.UiStrings.FieldSeparator() : Localization2.UiStrings.EmptyValueText();
            string sql = Localization2.UiStrings.dMz() + balanceCondition + Localization2.UiStrings.dmA();
            List<MySql.Data.MySqlClient.MySqlParameter> parameters = new List<MySql.Data.MySqlClient.MySqlParameter>
            {
                new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.azc(), MySql.Data.MySqlClient.MySqlDbType.Int32)
                {
                    Value = fiscalYearId
                },
                new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.cXt(), MySql.Data.MySqlClient.MySqlDbType.Date)
                {
                    Value = balanceDate.Value.Date
                }
            };
            // Added only when the balance condition was added, mirroring BuildCashParameters.
            if (costCenterId > 0)
            {
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.bDW(), MySql.Data.MySqlClient.MySqlDbType.Int32)
                {
                    Value = costCenterId
                });
            }
            DataTable dataTable = new DataTable();
            this.database.GetData(sql, parameters.ToArray(), dataTable);
            // Ordinal comparison keeps account codes case- and culture-sensitive, matching the
            // ordinal StartsWith checks used for prefixes.
            Dictionary<string, decimal> dictionary = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (DataRow dataRow in dataTable.Rows)
            {
                string accountCode = ToSafeString(dataRow[Localization2.UiStrings.z()]);
                // Rows with a blank account code are skipped; a code that appears twice keeps the
                // last row's value.
                if (!string.IsNullOrWhiteSpace(accountCode))
                {
                    string accountType = ToSafeString(dataRow[Localization2.UiStrings.eZ()]);
                    int dmType = ToSafeInt(dataRow[Localization2.UiStrings.CPs()]);
                    decimal d = ToSafeDecimal(dataRow[Localization2.UiStrings.bbU()]);
                    // Debit-normal balances keep their sign. For other accounts a positive amount
                    // is negated and zero or a negative amount is kept, so the stored value is
                    // never above zero. Example: a credit-normal 300.00 becomes -300.00, while
                    // -50.00 stays -50.00.
                    dictionary[accountCode] = (IsDebitNormalAccount(accountType, dmType) ? RoundForStatement(d) : RoundForStatement((d <= 0m) ? d : (-d)));
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Always binds the fiscal year, and adds the cost center under the bDW() name only for a
        /// positive id, which is the case in which the callers insert that placeholder.
        /// </summary>
        private static MySql.Data.MySqlClient.MySqlParameter[] BuildCashParameters(int fiscalYearId, int costCenterId)
        {
            List<MySql.Data.MySqlClient.MySqlParameter> parameters = new List<MySql.Data.MySqlClient.MySqlParameter>
            {
                new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.azc(), MySql.Data.MySqlClient.MySqlDbType.Int32)
                {
                    Value = fiscalYearId
                }
            };
            if (costCenterId > 0)
            {
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.bDW(), MySql.Data.MySqlClient.MySqlDbType.Int32)
                {
                    Value = costCenterId
                });
            }
            return parameters.ToArray();
        }

        /// <summary>
        /// Defines a thirteen-column layout: six text columns, four decimal amount columns, and
        /// sort order, two flags and row type under the same names CreateStatementTable uses for
        /// them.
        /// </summary>
        private DataTable CreateCashFlowTable()
        {
            return new DataTable(Localization2.UiStrings.dma())
            {
                Columns =
                {
                    { Localization2.UiStrings.Dfh(), typeof(string) },
                    { Localization2.UiStrings.DGJ(), typeof(string) },
                    { Localization2.UiStrings.DGF(), typeof(string) },
                    { Localization2.UiStrings.bpU(), typeof(string) },
                    { Localization2.UiStrings.DfI(), typeof(string) },
                    { Localization2.UiStrings.bpV(), typeof(decimal) },
                    { Localization2.UiStrings.DGm(), typeof(decimal) },
                    { Localization2.UiStrings.DGk(), typeof(decimal) },
                    { Localization2.UiStrings.DGL(), typeof(decimal) },
                    { Localization2.UiStrings.bxt(), typeof(int) },
                    { Localization2.UiStrings.DGN(), typeof(bool) },
                    { Localization2.UiStrings.DGn(), typeof(bool) },
                    { Localization2.UiStrings.DFk(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Writes lines into table in ascending order of the key from GetEntrySortOrder, rounding
        /// each amount once with RoundForStatement. A null GuideNo becomes EmptyValueText.
        /// </summary>
        private void AppendStatementRows(DataTable table, List<CashFlowStatementService.StatementLine> lines, bool hideZeroRows)
        {
            foreach (CashFlowStatementService.StatementLine item in lines.OrderBy<CashFlowStatementService.StatementLine, int>(DelegateCache.StatementSortOrder ?? (DelegateCache.StatementSortOrder = DelegateCache.Instance.GetEntrySortOrder)))
            {
                // A row is dropped only when hiding is on, its rounded amount is 0, it is neither
                // header nor total and its key is not in CashTailKeys. Example: an amount of 0.001
                // that rounds to 0 is hidden, but a total or a cash tail row at 0 is still shown.
                if (hideZeroRows && RoundForStatement(item.Amount) == 0m && !item.IsHeader && !item.IsTotal && !CashTailKeys.Contains(item.Key))
                {
                    continue;
                }
                DataRow dataRow = table.NewRow();
                dataRow[Localization2.UiStrings.bpu()] = item.Key;
                dataRow[Localization2.UiStrings.DgJ()] = item.Text;
                dataRow[Localization2.UiStrings.DGF()] = (item.GuideNo ?? Localization2.UiStrings.EmptyValueText());
                dataRow[Localization2.UiStrings.Yh()] = RoundForStatement(item.Amount);
                dataRow[Localization2.UiStrings.bxt()] = item.SortOrder;
                // This flag is true for every header and total, and also for amount rows created
                // with bold set.
                dataRow[Localization2.UiStrings.DGN()] = (item.IsHeader || item.IsTotal || item.IsBold);
                dataRow[Localization2.UiStrings.DGn()] = item.IsTotal;
                dataRow[Localization2.UiStrings.DFk()] = item.RowType;
                table.Rows.Add(dataRow);
            }
        }

        /// <summary>
        /// Defines the eight-column layout shared by AppendStatementRows, CopyToStatementTable and
        /// ApplyCashTotals; all three write to these column names, so a rename here must be made in
        /// each of them.
        /// </summary>
        private DataTable CreateStatementTable()
        {
            return new DataTable(Localization2.UiStrings.dmB())
            {
                Columns =
                {
                    { Localization2.UiStrings.bpu(), typeof(string) },
                    { Localization2.UiStrings.DgJ(), typeof(string) },
                    { Localization2.UiStrings.DGF(), typeof(string) },
                    { Localization2.UiStrings.Yh(), typeof(decimal) },
                    { Localization2.UiStrings.bxt(), typeof(int) },
                    { Localization2.UiStrings.DGN(), typeof(bool) },
                    { Localization2.UiStrings.DGn(), typeof(bool) },
                    { Localization2.UiStrings.DFk(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Headers always carry amount 0 and row type Dff(), and they are never hidden by the
        /// zero-row rule in AppendStatementRows.
        /// </summary>
        private static CashFlowStatementService.StatementLine CreateHeaderRow(string key, string text, string guideNo, int sortOrder)
        {
            return new CashFlowStatementService.StatementLine(key, text, guideNo, sortOrder, 0m, isHeader: true, isTotal: false, isBold: false, Localization2.UiStrings.Dff());
        }

        /// <summary>
        /// Amount rows use row type CUE(); bold is optional and defaults to false, and a zero
        /// amount can be hidden when hiding is on.
        /// </summary>
        private static CashFlowStatementService.StatementLine CreateAmountRow(string key, string text, string guideNo, int sortOrder, decimal amount, bool bold = false)
        {
            return new CashFlowStatementService.StatementLine(key, text, guideNo, sortOrder, amount, isHeader: false, isTotal: false, isBold: bold, Localization2.UiStrings.CUE());
        }

        /// <summary>
        /// Totals are always both total and bold, use row type CUc(), and are never dropped by the
        /// zero-row rule.
        /// </summary>
        private static CashFlowStatementService.StatementLine CreateTotalRow(string key, string text, string guideNo, int sortOrder, decimal amount)
        {
            return new CashFlowStatementService.StatementLine(key, text, guideNo, sortOrder, amount, isHeader: false, isTotal: true, isBold: true, Localization2.UiStrings.CUc());
        }

        /// <summary>
        /// A null dictionary and a missing key both give 0, so callers can add lookups without
        /// checking for either.
        /// </summary>
        private static decimal GetAmountOrZero(Dictionary<string, decimal> amounts, string key)
        {
            if (amounts == null || !amounts.TryGetValue(key, out decimal value))
            {
                return 0m;
            }
            return value;
        }

        /// <summary>
        /// Decides the sign convention for LoadClosingBalances. Two account types (aXV(), baU())
        /// are debit-normal and three (bat(), baT(), BVp()) are not, all compared without regard to
        /// case.
        /// </summary>
        private static bool IsDebitNormalAccount(string accountType, int dmType)
        {
            if (string.Equals(accountType, Localization2.UiStrings.aXV(), StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(accountType, Localization2.UiStrings.bat(), StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, Localization2.UiStrings.baT(), StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, Localization2.UiStrings.BVp(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Any other type, including null, falls back to dmType, where only 0 counts as
            // debit-normal.
            return dmType == 0;
        }

        /// <summary>
        /// Returns true when code starts with any non-blank prefix, compared ordinally. Example:
        /// code "1101" with prefixes "" and "11" skips the blank one and matches "11". A blank
        /// code, a null array or an empty array gives false.
        /// </summary>
        private static bool StartsWithAnyPrefix(string code, string[] prefixes)
        {
            if (string.IsNullOrWhiteSpace(code) || prefixes == null || prefixes.Length == 0)
            {
                return false;
            }
            foreach (string prefix in prefixes)
            {
                if (!string.IsNullOrWhiteSpace(prefix) && code.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The three issue factories differ only in severity: Danger here, Warning and Info below.
        /// </summary>
        private static FinancialStatementValidationIssue CreateDangerIssue(string code, string message)
        {
            return new FinancialStatementValidationIssue
            {
                Code = code,
                Message = message,
                Severity = FinancialStatementValidationSeverity.Danger
            };
        }

        private static FinancialStatementValidationIssue CreateWarningIssue(string code, string message)
        {
            return new FinancialStatementValidationIssue
            {
                Code = code,
                Message = message,
                Severity = FinancialStatementValidationSeverity.Warning
            };
        }

        private static FinancialStatementValidationIssue CreateInfoIssue(string code, string message)
        {
            return new FinancialStatementValidationIssue
            {
                Code = code,
                Message = message,
                Severity = FinancialStatementValidationSeverity.Info
            };
        }

        /// <summary>
        /// Null and DBNull give EmptyValueText; anything else goes through Convert.ToString, with
        /// the same fallback if that returns null.
        /// </summary>
        private static string ToSafeString(object value)
        {
            return (value != null && value != DBNull.Value) ? (Convert.ToString(value) ?? Localization2.UiStrings.EmptyValueText()) : Localization2.UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Null and DBNull give 0; other values go to Convert.ToDecimal, which throws on text that
        /// is not a number.
        /// </summary>
        private static decimal ToSafeDecimal(object value)
        {
            return (value != null && value != DBNull.Value) ? Convert.ToDecimal(value) : 0m;
        }

        private static int ToSafeInt(object value)
        {
            return (value != null && value != DBNull.Value) ? Convert.ToInt32(value) : 0;
        }

        /// <summary>
        /// Same pattern as ToSafeInt but widened to long, with 0 for null and DBNull.
        /// </summary>
        private static long ToSafeLong(object value)
        {
            if (value != null && value != DBNull.Value)
            {
                return Convert.ToInt64(value);
            }
            return 0L;
        }

        /// <summary>
        /// Null and DBNull give false. Convert.ToBoolean treats any non-zero number as true and
        /// accepts the texts "True" and "False" in any case.
        /// </summary>
        private static bool ToSafeBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }
            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Single rounding point for statement amounts, used on balances, totals and displayed rows
        /// so they all round the same way.
        /// </summary>
        private static decimal RoundForStatement(decimal value)
        {
            return MelroliaDecimalPrecision.RoundStatement(value);
        }

        /// <summary>
        /// Returns the second tuple item of the first line item that MatchesLineKey accepts; First
        /// throws InvalidOperationException when no item matches, so the key must be present.
        /// </summary>
        private static decimal GetLineItemAmount(string key, ref CashFlowStatementService.LineItemBucket bucket)
        {
            CashFlowStatementService.KeyLineItemMatcher matcher = new CashFlowStatementService.KeyLineItemMatcher();
            matcher.key = key;
            return bucket.lineItems.First(matcher.MatchesLineKey).Item2;
        }

        /// <summary>
        /// Reads section.wc and returns the stored value negated, or 0 when the key is absent.
        /// Example: a stored 250.00 gives -250.00.
        /// </summary>
        private static decimal GetNegatedBucketAmount(string key, ref CashFlowStatementService.OperatingSection section)
        {
            if (!section.wc.TryGetValue(key, out var value))
            {
                return 0m;
            }
            return -value;
        }

        /// <summary>
        /// Like GetLineItemAmount, but searches section.lineItems with MatchesLabelKey; it also
        /// throws when nothing matches.
        /// </summary>
        private static decimal GetLineItemValue(string key, ref CashFlowStatementService.OperatingSection section)
        {
            CashFlowStatementService.LabelLineItemMatcher matcher = new CashFlowStatementService.LabelLineItemMatcher();
            matcher.key = key;
            return section.lineItems.First(matcher.MatchesLabelKey).Item2;
        }

        /// <summary>
        /// Searches bucket.invItems with MatchesTotalKey and returns the matched item's amount;
        /// First throws when no item matches.
        /// </summary>
        private static decimal GetInventoryItemAmount(string key, ref CashFlowStatementService.InvestingFinancingBucket bucket)
        {
            CashFlowStatementService.TotalLineItemMatcher matcher = new CashFlowStatementService.TotalLineItemMatcher();
            matcher.key = key;
            return bucket.invItems.First(matcher.MatchesTotalKey).Item2;
        }

        /// <summary>
        /// Searches bucket.finItems with MatchesItemKey and returns the matched item's amount;
        /// First throws when no item matches.
        /// </summary>
        private static decimal GetFinancingItemAmount(string key, ref CashFlowStatementService.InvestingFinancingBucket bucket)
        {
            CashFlowStatementService.ItemKeyMatcher matcher = new CashFlowStatementService.ItemKeyMatcher();
            matcher.key = key;
            return bucket.finItems.First(matcher.MatchesItemKey).Item2;
        }

        /// <summary>
        /// Holds the inputs for one statement run. The collections created here start empty; the
        /// rule lists, cash roots, lines and states stay null until assigned.
        /// </summary>
        private sealed class CashFlowInput
        {
            /// <summary>
            /// Readonly, so the dictionary instance is fixed for the object's life while its
            /// entries can change; keys compare ordinally.
            /// </summary>
            public readonly Dictionary<string, string> RoleCache = new Dictionary<string, string>(StringComparer.Ordinal);

            public int FiscalYearId;

            public DateTime From;

            public DateTime To;

            public int CostCenterId;

            public List<CashFlowRule> AllRules;

            public List<CashFlowRule> RoleRules;

            /// <summary>
            /// Starts empty rather than null, so membership checks work before any ids are added.
            /// </summary>
            public HashSet<int> FxAccountIds = new HashSet<int>();

            public List<CashFlowRule> RestrictedCashRules;

            public string[] CashRoots;

            public List<CashFlowStatementService.JournalLine> Lines;

            public List<CashFlowStatementService.AccountBalance> States;
        }

        /// <summary>
        /// Per-account figures in debit-positive form: the opening balance is signed, and the
        /// period movements are kept as two non-netted totals.
        /// </summary>
        private sealed class AccountBalance
        {
            public string Code
            {
                get;
                set;
            }

            public string Name
            {
                get;
                set;
            }

            public decimal OpeningDebitSigned
            {
                get;
                set;
            }

            public decimal PeriodDebit
            {
                get;
                set;
            }

            public decimal PeriodCredit
            {
                get;
                set;
            }

            /// <summary>
            /// Derived on each read, never stored. Example: opening 100.00, period debit 50.00 and
            /// credit 30.00 give 120.00; a credit-heavy account goes negative.
            /// </summary>
            public decimal ClosingDebitSigned => this.OpeningDebitSigned + this.PeriodDebit - this.PeriodCredit;
        }

        /// <summary>
        /// Collects the totals, counters and diagnostics of one statement run in plain mutable
        /// fields.
        /// </summary>
        private sealed class CashFlowReport
        {
            public decimal FxEffect;

            public decimal UnclassifiedNet;

            public decimal UnclassifiedGross;

            public decimal OpeningCash;

            public decimal ClosingCash;

            public decimal OpeningCashGross;

            public decimal ClosingCashGross;

            public decimal OverdraftChange;

            public decimal RestrictedClosing;

            public bool HasRestrictedRules;

            /// <summary>
            /// Each report gets its own dictionary from CreateBucketTotals, so runs never share
            /// bucket totals.
            /// </summary>
            public Dictionary<string, decimal> Buckets = CashFlowStatementService.CreateBucketTotals();

            public List<CashFlowStatementService.CashFlowLeg> Legs = new List<CashFlowStatementService.CashFlowLeg>();

            /// <summary>
            /// Readonly and ordinal, like StaleAccounts below: the instance is fixed while entries
            /// are added.
            /// </summary>
            public readonly Dictionary<string, decimal> WorkingCapitalMovement = new Dictionary<string, decimal>(StringComparer.Ordinal);

            /// <summary>
            /// Starts at EmptyValueText rather than null.
            /// </summary>
            public string UnmappedAccounts = Localization2.UiStrings.EmptyValueText();

            public readonly Dictionary<string, decimal> StaleAccounts = new Dictionary<string, decimal>(StringComparer.Ordinal);

            public decimal OperatingDirect;

            public decimal Investing;

            public decimal Financing;

            public decimal TotalNet;

            public decimal ComputedClosingCash;

            public decimal Variance;

            public decimal ProfitAfterTax;

            public decimal OciInResultAccounts;

            public decimal NonOperatingAdjustment;

            public decimal Depreciation;

            public decimal CapitalLosses;

            public decimal CapitalGains;

            public decimal InvestmentIncome;

            public decimal FxOnCashInProfit;

            public decimal OperatingIndirect;

            public bool HasPeriodSummaryTb;

            public int RegisterMissingLines;

            public int RegisterStaleLines;

            public decimal RegisterStaleAmount;

            public int ManualHonoredLines;

            public decimal ManualHonoredAmount;

            public int RegisterUnresolvedLines;

            /// <summary>
            /// Keys combine code and name through PayTypeSeparator() and add absolute values, so
            /// signs never cancel. Example: -40.00 then 25.00 for the same account give 65.00.
            /// </summary>
            public void AddStaleAmount(string code, string name, decimal amount)
            {
                string key = code + Localization2.UiStrings.PayTypeSeparator() + name;
                StaleAccounts.TryGetValue(key, out var value);
                StaleAccounts[key] = value + System.Math.Abs(amount);
            }

            /// <summary>
            /// Lists at most count entries, largest first, each rounded to two places with midpoint
            /// away from zero and formatted with lnv(), then joined by Lh(). Example: 12.345 shows
            /// as 12.35. A count of 0 or below gives an empty join.
            /// </summary>
            public string FormatStaleAccounts(int count)
            {
                return string.Join(Localization2.UiStrings.Lh(), from o in StaleAccounts.OrderByDescending((KeyValuePair<string, decimal> k) => k.Value).Take(count)
                                                 select string.Format(Localization2.UiStrings.lnv(), o.Key, Math.Round(o.Value, 2, MidpointRounding.AwayFromZero)));
            }
        }

        /// <summary>
        /// Plain record of where a line was routed: the bucket key, whether it is excluded, whether
        /// it was set manually, and its MetaOrigin.
        /// </summary>
        private sealed class BucketAssignment
        {
            public string Bucket;

            public bool Excluded;

            public bool Manual;

            public CashFlowStatementService.MetaOrigin Origin;
        }

        /// <summary>
        /// One journal line joined to its head and account; Debit and Credit stay separate, and the
        /// DelegateCache helpers derive net and excess amounts from them.
        /// </summary>
        private sealed class JournalLine
        {
            public long HeadId
            {
                get;
                set;
            }

            public DateTime HeadDate
            {
                get;
                set;
            }

            public int HeadType
            {
                get;
                set;
            }

            public string HeadNotes
            {
                get;
                set;
            }

            public string HeadStatus
            {
                get;
                set;
            }

            public string SourceDocType
            {
                get;
                set;
            }

            public bool HeadIsFx
            {
                get;
                set;
            }

            public long RegId
            {
                get;
                set;
            }

            public int RegNo
            {
                get;
                set;
            }

            public int AccountId
            {
                get;
                set;
            }

            public string AccountCode
            {
                get;
                set;
            }

            public string AccountName
            {
                get;
                set;
            }

            public string AccountType
            {
                get;
                set;
            }

            public int DMType
            {
                get;
                set;
            }

            public decimal Debit
            {
                get;
                set;
            }

            public decimal Credit
            {
                get;
                set;
            }

            public int CostCenterId
            {
                get;
                set;
            }

            public string RegNotes
            {
                get;
                set;
            }

            public string RegType
            {
                get;
                set;
            }

            public bool HasMeta
            {
                get;
                set;
            }

            public int CashFlowSection
            {
                get;
                set;
            }

            public string CashFlowBucket
            {
                get;
                set;
            }

            public bool IsNonCash
            {
                get;
                set;
            }

            public bool ExcludeFromCashFlow
            {
                get;
                set;
            }

            public string AutoRuleCode
            {
                get;
                set;
            }
        }

        /// <summary>
        /// One cash movement linked to its journal head and counterparty account; Direction gives
        /// the flow and BucketKey the bucket the movement is grouped under.
        /// </summary>
        private sealed class CashFlowLeg
        {
            public long HeadId
            {
                get;
                set;
            }

            public DateTime HeadDate
            {
                get;
                set;
            }

            public int HeadType
            {
                get;
                set;
            }

            public string HeadNotes
            {
                get;
                set;
            }

            public long RegId
            {
                get;
                set;
            }

            public CashFlowStatementService.LegDirection Direction
            {
                get;
                set;
            }

            public decimal Amount
            {
                get;
                set;
            }

            public int CounterpartyAccountId
            {
                get;
                set;
            }

            public string CounterpartyCode
            {
                get;
                set;
            }

            public string CounterpartyName
            {
                get;
                set;
            }

            public string BucketKey
            {
                get;
                set;
            }

            public string Notes
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Immutable: every property is set once in the constructor, which is why the factories
        /// above are the only place row kinds are defined.
        /// </summary>
        private sealed class StatementLine
        {
            public string Key
            {
                get;
            }

            public string Text
            {
                get;
            }

            public string GuideNo
            {
                get;
            }

            public int SortOrder
            {
                get;
            }

            public decimal Amount
            {
                get;
            }

            public bool IsHeader
            {
                get;
            }

            public bool IsTotal
            {
                get;
            }

            public bool IsBold
            {
                get;
            }

            public string RowType
            {
                get;
            }

            public StatementLine(string key, string text, string guideNo, int sortOrder, decimal amount, bool isHeader, bool isTotal, bool isBold, string rowType)
            {
                this.Key = key;
                this.Text = text;
                this.GuideNo = guideNo;
                this.SortOrder = sortOrder;
                this.Amount = amount;
                this.IsHeader = isHeader;
                this.IsTotal = isTotal;
                this.IsBold = isBold;
                this.RowType = rowType;
            }
        }

        /// <summary>
        /// Mutable row that pairs current and previous period amounts for one statement line.
        /// </summary>
        private sealed class ComparativeStatementRow
        {
            public string Key
            {
                get;
                set;
            }

            public string GuideNo
            {
                get;
                set;
            }

            public string LineText
            {
                get;
                set;
            }

            public int SortOrder
            {
                get;
                set;
            }

            public bool IsBold
            {
                get;
                set;
            }

            public bool IsTotal
            {
                get;
                set;
            }

            public string RowType
            {
                get;
                set;
            }

            public decimal CurrentAmount
            {
                get;
                set;
            }

            public decimal PreviousAmount
            {
                get;
                set;
            }
        }

        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// One shared instance that the lazily created delegates below are bound to.
            /// </summary>
            public static readonly CashFlowStatementService.DelegateCache Instance = new CashFlowStatementService.DelegateCache();

            /// <summary>
            /// Each static delegate field is null until its first use builds and stores it, after
            /// which it is reused.
            /// </summary>
            public static Func<string, bool> NotBlankText;

            public static Func<CashFlowStatementService.CashFlowLeg, bool> IsBucketMatch;

            public static Func<CashFlowStatementService.CashFlowLeg, DateTime> MovementHeadDate;

            public static Func<CashFlowStatementService.CashFlowLeg, long> MovementHeadId;

            public static Func<CashFlowStatementService.CashFlowLeg, long> MovementHeadIdSort;

            public static Func<string, bool> NonBlankValue;

            public static Func<CashFlowRule, bool> IsSourceModuleRule;

            public static Func<CashFlowRule, bool> HasBucketRule;

            public static Func<CashFlowRule, int> RulePriority;

            public static Func<CashFlowRule, int> RuleCodeLength;

            public static Func<CashFlowRule, long> RuleId;

            public static Func<CashFlowRule, bool> IsCashFlowBucketRule;

            public static Func<CashFlowStatementService.JournalLine, long> JournalHeadId;

            public static Func<IGrouping<long, CashFlowStatementService.JournalLine>, long> GroupHeadId;

            public static Func<CashFlowStatementService.JournalLine, int> JournalRegNo;

            public static Func<CashFlowStatementService.JournalLine, long> JournalRegId;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalNetAmount;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalDebitExcess;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalCreditExcess;

            public static Func<KeyValuePair<string, decimal>, bool> IsMaterialBalance;

            public static Func<KeyValuePair<string, decimal>, string> BalanceAccountKey;

            public static Func<KeyValuePair<string, decimal>, string> BalanceLineText;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalDebit;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalCredit;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalNetDebit;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalNetCredit;

            public static Func<CashFlowStatementService.JournalLine, CashFlowLineContext> JournalLineContext;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalDebitAmount;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalCreditAmount;

            public static Func<CashFlowStatementService.JournalLine, bool> IsNetDebit;

            public static Func<CashFlowStatementService.JournalLine, bool> IsNetCredit;

            public static Func<CashFlowStatementService.JournalLine, bool> IsNetNonNegative;

            public static Func<CashFlowStatementService.JournalLine, bool> IsNetNonPositive;

            public static Func<CashFlowStatementService.JournalLine, bool> IsPositiveCredit;

            public static Func<CashFlowStatementService.JournalLine, bool> IsPositiveDebit;

            public static Func<CashFlowStatementService.JournalLine, bool> IsCashCodeAccount;

            public static Func<CashFlowStatementService.JournalLine, decimal> JournalAbsNet;

            public static Func<ValueTuple<string, decimal, bool, bool>, decimal> LineItemAmount;

            public static Func<ValueTuple<string, decimal, bool, bool>, decimal> LineItemAmountAlt;

            public static Func<CashFlowStatementService.StatementLine, bool> IsHeaderRow;

            public static Func<ValueTuple<string, decimal, bool, bool>, decimal> InventoryItemAmount;

            public static Func<string, bool> NonBlankKey;

            public static Func<string, string> NormalizedKey;

            public static Func<string, bool> IsOpeningKey;

            public static Func<string, bool> IsClosingKey;

            public static Func<string, string> KeyLabel;

            public static Func<CashFlowStatementService.StatementLine, bool> IsVisibleRow;

            public static Func<CashFlowStatementService.StatementLine, bool> IsTotalRow;

            public static Func<CashFlowStatementService.StatementLine, bool> IsBoldRow;

            public static Predicate<CashFlowStatementService.StatementLine> RowPredicate;

            public static Predicate<CashFlowStatementService.StatementLine> RowMatchPredicate;

            public static Func<DataRow, string> DataRowKey;

            public static Func<DataRow, DataRow> DataRowSelf;

            public static Func<DataRow, string> DataRowCode;

            public static Func<DataRow, DataRow> DataRowIdentity;

            public static Func<CashFlowStatementService.ComparativeStatementRow, int> GuideSortOrder;

            public static Func<KeyValuePair<string, decimal>, decimal> BalanceAmount;

            public static Func<CashFlowStatementService.StatementLine, int> StatementSortOrder;

            /// <summary>
            /// Whitespace-only text counts as blank; IsNonBlankValue below does the same test.
            /// </summary>
            internal bool IsNonBlankText(string o)
            {
                return !string.IsNullOrWhiteSpace(o);
            }

            internal bool HasBucketKey(CashFlowStatementService.CashFlowLeg o)
            {
                // True only when the bucket key equals Eg(), ignoring case; a null key gives
                // false.
                return string.Equals(o.BucketKey, Localization2.UiStrings.Eg(), StringComparison.OrdinalIgnoreCase);
            }

            internal DateTime GetHeadDate(CashFlowStatementService.CashFlowLeg o)
            {
                return o.HeadDate;
            }

            internal long GetMovementHeadId(CashFlowStatementService.CashFlowLeg o)
            {
                return o.HeadId;
            }

            internal long GetMovementHeadIdSort(CashFlowStatementService.CashFlowLeg o)
            {
                return o.HeadId;
            }

            internal bool IsNonBlankValue(string o)
            {
                return !string.IsNullOrWhiteSpace(o);
            }

            internal bool IsSourceModuleMatch(CashFlowRule o)
            {
                // Compares SourceModule with fH() without regard to case.
                return string.Equals(o.SourceModule, Localization2.UiStrings.fH(), StringComparison.OrdinalIgnoreCase);
            }

            internal bool HasCashFlowBucket(CashFlowRule o)
            {
                return !string.IsNullOrWhiteSpace(o.CashFlowBucket);
            }

            internal int GetRulePriority(CashFlowRule o)
            {
                return o.Priority;
            }

            internal int GetRuleCodeLength(CashFlowRule o)
            {
                // A null account code is measured as EmptyValueText.
                return (o.AccountCode ?? Localization2.UiStrings.EmptyValueText()).Length;
            }

            internal long GetRuleId(CashFlowRule o)
            {
                return o.RuleID;
            }

            internal bool IsCashFlowBucketMatch(CashFlowRule o)
            {
                // Matches the bucket DI() without regard to case, unlike HasCashFlowBucket, which
                // accepts any non-blank bucket.
                return string.Equals(o.CashFlowBucket, Localization2.UiStrings.DI(), StringComparison.OrdinalIgnoreCase);
            }

            internal long GetJournalHeadId(CashFlowStatementService.JournalLine o)
            {
                return o.HeadId;
            }

            internal long GetGroupKey(IGrouping<long, CashFlowStatementService.JournalLine> o)
            {
                return o.Key;
            }

            internal int GetJournalRegNo(CashFlowStatementService.JournalLine o)
            {
                return o.RegNo;
            }

            internal long GetJournalRegId(CashFlowStatementService.JournalLine o)
            {
                return o.RegId;
            }

            /// <summary>
            /// Net is debit minus credit, so a net credit is negative; GetJournalNetValue and
            /// GetJournalNetAmount compute the same value.
            /// </summary>
            internal decimal GetJournalNet(CashFlowStatementService.JournalLine o)
            {
                return o.Debit - o.Credit;
            }

            internal decimal GetJournalNetValue(CashFlowStatementService.JournalLine o)
            {
                return o.Debit - o.Credit;
            }

            internal decimal GetJournalNetAmount(CashFlowStatementService.JournalLine o)
            {
                return o.Debit - o.Credit;
            }

            internal bool IsMaterialBalanceLine(KeyValuePair<string, decimal> o)
            {
                // Strictly greater than 0.005, so exactly 0.005 or -0.005 counts as immaterial
                // while 0.0051 does not.
                return Math.Abs(o.Value) > 0.005m;
            }

            internal string GetBalanceKey(KeyValuePair<string, decimal> o)
            {
                return o.Key;
            }

            internal string FormatBalanceLine(KeyValuePair<string, decimal> o)
            {
                // Same lnv() format as FormatStaleAccounts, but the value keeps its sign and is
                // rounded with RoundForStatement.
                return string.Format(Localization2.UiStrings.lnv(), o.Key, CashFlowStatementService.RoundForStatement(o.Value));
            }

            internal decimal GetDebitExcess(CashFlowStatementService.JournalLine o)
            {
                // Example: debit 100.00 and credit 30.00 give 70.00 here and 0 from
                // GetCreditExcess; the reverse case gives 0 here.
                return Math.Max(0m, o.Debit - o.Credit);
            }

            internal decimal GetCreditExcess(CashFlowStatementService.JournalLine o)
            {
                return Math.Max(0m, o.Credit - o.Debit);
            }

            internal decimal GetDebitExcessAmount(CashFlowStatementService.JournalLine o)
            {
                return Math.Max(0m, o.Debit - o.Credit);
            }

            internal decimal GetDebitExcessValue(CashFlowStatementService.JournalLine o)
            {
                return Math.Max(0m, o.Debit - o.Credit);
            }

            internal CashFlowLineContext CreateLineContext(CashFlowStatementService.JournalLine o)
            {
                // RegId and HeadId are narrowed from long to int for the context's fields.
                return new CashFlowLineContext
                {
                    RegID = (int)o.RegId,
                    RegHeadID = (int)o.HeadId,
                    AccountID = o.AccountId,
                    AccountCode = o.AccountCode,
                    AccountName = o.AccountName,
                    RegNotes = o.RegNotes,
                    RegType = o.RegType,
                    RegNo = o.RegNo,
                    CostCenterID = o.CostCenterId,
                    Debit = o.Debit,
                    Credit = o.Credit
                };
            }

            internal decimal GetJournalDebit(CashFlowStatementService.JournalLine o)
            {
                return o.Debit;
            }

            internal decimal GetJournalCredit(CashFlowStatementService.JournalLine o)
            {
                return o.Credit;
            }

            internal bool IsNetNonNegativeLine(CashFlowStatementService.JournalLine o)
            {
                // A line netting to exactly 0 passes both this test and IsNetNonPositiveLine, yet
                // fails both strictly positive tests below.
                return o.Debit - o.Credit >= 0m;
            }

            internal bool IsNetNonPositiveLine(CashFlowStatementService.JournalLine o)
            {
                return o.Debit - o.Credit <= 0m;
            }

            internal bool IsNetCreditPositive(CashFlowStatementService.JournalLine o)
            {
                return o.Credit - o.Debit > 0m;
            }

            internal bool IsNetDebitPositive(CashFlowStatementService.JournalLine o)
            {
                return o.Debit - o.Credit > 0m;
            }

            internal bool IsCashAccountCode(CashFlowStatementService.JournalLine o)
            {
                // Returns IsInvestingCode for the line's account code.
                return CashFlowStatementService.IsInvestingCode(o.AccountCode);
            }

            internal bool IsBankAccountCode(CashFlowStatementService.JournalLine o)
            {
                // Returns MatchesCodePrefix for the line's account code.
                return CashFlowStatementService.MatchesCodePrefix(o.AccountCode);
            }
        }
    }
}
