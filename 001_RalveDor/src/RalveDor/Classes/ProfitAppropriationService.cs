/*
 * Splits a positive after-tax profit into a legal reserve, optional dividends and a surplus, or
 * reports a loss as a deficit. It also reads signed credit-minus-debit balances from posted
 * journal data. Compute is pure: it takes percentages that the static settings readers load from
 * settings with defaults and range checks. The instance methods sum posted amounts up to and
 * including a date, either for one account and its linked branch accounts or for account-number
 * prefixes. They can run inside a caller's transaction, and every result is rounded to money
 * precision.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Common;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// يحسب المقترح فقط: الاحتياطي حتى عند توفر الربح، وتوزيعات النسبة اختيارية وبناءً على الباقي بعد الاحتياطي.
    /// الخسارة تعرض كفجوة ولا تحسب احتياطياً أو توزيعاً.
    /// ترحيل القيد النهائي يبقى إدارياً ولا يُنفذ تلقائياً.
    /// </summary>
    public sealed class ProfitAppropriationService
    {
        public const string ReserveRateSettingKey = "Closing.LegalReserve.RatePercent";
        public const string ReserveCapSettingKey = "Closing.LegalReserve.CapPercentOfPaidCapital";

        /// <summary>
        /// These defaults are passed as the fallback when reading the rate and cap settings.
        /// </summary>
        public static readonly decimal DefaultReserveRatePercent = 5m;
        public static readonly decimal DefaultReserveCapPercent = 50m;

        private readonly DatabaseAccess _db;

        public sealed class AppropriationInput
        {
            public decimal ProfitAfterTax { get; set; }
            public decimal ReserveRatePercent { get; set; }
            public decimal ReserveCapPercent { get; set; }
            public decimal PaidCapital { get; set; }
            public decimal CurrentReserveBalance { get; set; }
            public decimal DividendsPercent { get; set; }
        }

        /// <summary>
        /// UncappedReserve is the reserve at the rate before the cap is applied; ReserveAmount is
        /// what remains after both the profit limit and the cap.
        /// </summary>
        public sealed class AppropriationResult
        {
            public decimal UncappedReserve { get; set; }
            public decimal ReserveAmount { get; set; }
            public bool ReserveCapped { get; set; }
            public decimal ReserveCap { get; set; }
            public decimal DividendsAmount { get; set; }
            public decimal SurplusAmount { get; set; }
            public decimal DeficitAmount { get; set; }
        }

        public ProfitAppropriationService(DatabaseAccess? db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// Zero is allowed, so a zero rate setting yields no reserve rather than an error.
        /// </summary>
        public static decimal GetReserveRatePercent()
        {
            return GetPercentSetting(ReserveRateSettingKey, DefaultReserveRatePercent, allowZero: true);
        }

        /// <summary>
        /// Zero is allowed; in Compute a zero cap percent means no cap is applied at all.
        /// </summary>
        public static decimal GetReserveCapPercent()
        {
            return GetPercentSetting(ReserveCapSettingKey, DefaultReserveCapPercent, allowZero: true);
        }

        /// <summary>
        /// A read failure is logged and rethrown as a user-facing InvalidOperationException
        /// wrapping the original. A value outside 0 to 100, or zero when not allowed, also throws;
        /// for example, 120 fails.
        /// </summary>
        private static decimal GetPercentSetting(string key, decimal fallback, bool allowZero)
        {
            decimal value;
            try
            {
                value = MelroliaSettingsService.GetDecimal(key, fallback);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    MelroliaSettingsFormStrings.ErrCategory,
                    null,
                    MelroliaSettingsFormStrings.ErrContext,
                    MelroliaSettingsFormStrings.ErrCommand + key + MelroliaSettingsFormStrings.ErrCommandSuffix);

                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    MelroliaSettingsFormStrings.ErrInvalidPercentage + Environment.NewLine
                    + MelroliaSettingsFormStrings.ErrRestoreDefault, ex));
            }

            if (value < 0m || value > 100m || (!allowZero && value == 0m))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    MelroliaSettingsFormStrings.ErrPercentOutOfRangePrefix + key + MelroliaSettingsFormStrings.ErrPercentOutOfRangePart
                    + value.ToString("0.##", CultureInfo.InvariantCulture)
                    + MelroliaSettingsFormStrings.ErrPercentOutOfRangeSuffix + Environment.NewLine
                    + MelroliaSettingsFormStrings.ErrPercentOutOfRangeHint));
            }

            return value;
        }

        /// <summary>
        /// Worked example: profit 10,000, rate 5%, cap 50%, paid capital 100,000 and current
        /// reserve 49,800 give uncapped 500, cap 50,000 and room 200. The reserve becomes 200 and
        /// is capped. Dividends at 40% of 9,800 are 3,920, leaving a surplus of 5,880.
        /// </summary>
        public static AppropriationResult Compute(AppropriationInput input)
        {
            var result = new AppropriationResult();
            // A null input returns an all-zero result; a profit of exactly zero also leaves every
            // field at zero.
            if (input == null) return result;

            var profit = Money(input.ProfitAfterTax);
            if (profit > 0m)
            {
                // The rate is clamped to 0 to 100 here, because the input can be built without
                // going through the settings readers.
                decimal reservePct = Math.Max(0m, Math.Min(100m, input.ReserveRatePercent));

                result.UncappedReserve = MoneyBase(profit * reservePct / 100m);
                // The reserve can never exceed the profit itself, even before the cap is applied.
                result.ReserveAmount = Math.Min(profit, result.UncappedReserve);

                // The cap applies only for a positive cap percent. The cap percent is not clamped,
                // so a value above 100 makes the cap larger than paid capital.
                if (input.ReserveCapPercent > 0m)
                {
                    result.ReserveCap = MoneyBase(Math.Max(0m, input.PaidCapital) * input.ReserveCapPercent / 100m);
                    // Negative paid capital or reserve balances are treated as zero, so room is
                    // never negative. A reserve already at or above the cap leaves room 0 and a
                    // zero reserve.
                    decimal room = MoneyBase(Math.Max(0m, result.ReserveCap - Math.Max(0m, input.CurrentReserveBalance)));

                    if (result.ReserveAmount > room)
                    {
                        result.ReserveAmount = room;
                        result.ReserveCapped = true;
                    }
                }

                // التوزيع اختياري من النسبة المتبقية بعد الاحتياطي.
                decimal removable = Money(Math.Max(0m, profit - result.ReserveAmount));
                decimal pct = Math.Max(0m, Math.Min(100m, input.DividendsPercent));
                // The Min keeps the rounded dividend from ever exceeding the removable amount.
                result.DividendsAmount = pct > 0m ? Math.Min(removable, MoneyBase(removable * pct / 100m)) : 0m;
                result.SurplusAmount = Money(profit - result.ReserveAmount - result.DividendsAmount);
            }
            else if (profit < 0m)
            {
                // On a loss only DeficitAmount is set; reserve, dividends and surplus stay zero.
                result.DeficitAmount = Math.Abs(profit);
            }

            return result;
        }

        /// <summary>
        /// Uses the same paid-in-capital prefixes that the offset closing service uses for its
        /// capital candidates; with no matching leaf the prefix list is empty and the result is 0.
        /// </summary>
        public decimal LoadPaidCapital(DateTime asOfInclusive, MySqlTransaction? transaction = null)
        {
            var equityLeaf = UasStatementMap.EquityChanges.Leaves.FirstOrDefault(l => l.Key == UasStatementMap.EquityChanges.LeafPaidInCapital);
            string[] prefixes = equityLeaf?.Prefixes ?? Array.Empty<string>();
            return LoadCreditNatureBalanceByPrefixes(prefixes, asOfInclusive, transaction);
        }

        public decimal LoadCreditNatureBalance(int accountId, DateTime asOfInclusive, MySqlTransaction? transaction = null)
        {
            if (accountId <= 0) return 0m;
            string sql = "SELECT COALESCE(SUM(Credit - Debit),0) FROM tbl_regs6 r " +
                         "WHERE (r.AccHead = @acc OR EXISTS(SELECT 1 FROM tbl_head_child_accounts c WHERE c.HeadAccID=@acc AND c.BranchAccID=r.AccHead)) " +
                         AccountBalanceAnchorSql.LowerBoundClause("Regs6", "@anchorFrom") +
                         PostedEntriesSqlFilter.Clause("Regs6") +
                         " AND r.RegDate < @d";
            return ReadScalarDecimal(sql, new[]
            {
                new MySqlParameter("@acc", MySqlDbType.Int32) { Value = accountId },
                new MySqlParameter("@d", MySqlDbType.DateTime) { Value = asOfInclusive.Date.AddDays(1) },
                new MySqlParameter("@anchorFrom", MySqlDbType.DateTime) { Value = asOfInclusive.Date }
            }, transaction);
        }

        public decimal LoadCreditNatureBalanceByPrefixes(IEnumerable<string> prefixes, DateTime asOfInclusive, MySqlTransaction? transaction = null)
        {
            // A null list becomes empty, and blank, non-digit and duplicate prefixes are dropped.
            // If nothing is left the result is 0, and parameter names stay contiguous.
            var cleanPrefixes = (prefixes ?? Array.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p) && p.All(char.IsDigit))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (cleanPrefixes.Count == 0) return 0m;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@d", MySqlDbType.DateTime) { Value = asOfInclusive.Date.AddDays(1) },
                new MySqlParameter("@anchorFrom", MySqlDbType.DateTime) { Value = asOfInclusive.Date }
            };

            var keyConditions = new List<string>();
            for (int i = 0; i < cleanPrefixes.Count; i++)
            {
                string p = "@eq" + i.ToString(CultureInfo.InvariantCulture);
                keyConditions.Add("a.AccountNumber LIKE " + p + " ESCAPE '\\\\'");
                parameters.Add(new MySqlParameter(p, MySqlDbType.VarChar) { Value = cleanPrefixes[i] + "%" });
            }

            // This query sums Credit minus Debit over journal detail lines instead of headers. A
            // line counts when the EXISTS test links its account to an active account whose number
            // matches a prefix, through the preferred-parent column or tbl_head_child_accounts.
            string sql = "SELECT COALESCE(SUM(b.Credit - b.Debit),0) FROM tbl_regs6_details b " +
                         "INNER JOIN tbl_regs6 r ON r.RegHeadID=b.RegHeadID " +
                         "WHERE EXISTS (SELECT 1 FROM tbl_accounts a WHERE a.IsActive=1 AND (a." + AccountHierarchyService.PreferredParentAccountColumn + "=b.AccID OR EXISTS(SELECT 1 FROM tbl_head_child_accounts c WHERE c.HeadAccID=b.AccID AND c.BranchAccID=a.AccID)) AND (" + string.Join(" OR ", keyConditions) + ")) " +
                         AccountBalanceAnchorSql.LowerBoundClause("Regs6", "@anchorFrom") +
                         PostedEntriesSqlFilter.Clause("Regs6") +
                         " AND r.RegDate < @d";

            return ReadScalarDecimal(sql, parameters, transaction);
        }

        /// <summary>
        /// With a transaction, the command runs on that transaction's connection, so it sees rows
        /// written earlier in the same transaction; otherwise it goes through _db. A null or DBNull
        /// scalar returns 0.
        /// </summary>
        private decimal ReadScalarDecimal(string sql, IEnumerable<MySqlParameter> parameters, MySqlTransaction? transaction)
        {
            object scalar;
            if (transaction != null)
            {
                using var cmd = new MySqlCommand(sql, transaction.Connection, transaction);
                cmd.Parameters.AddRange(parameters.ToArray());
                scalar = cmd.ExecuteScalar();
            }
            else
            {
                scalar = _db.ExecuteScalar(sql, parameters.ToArray());
            }

            if (scalar == null || scalar == DBNull.Value) return 0m;
            return Money(Convert.ToDecimal(scalar, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Money rounds totals and balances, while MoneyBase rounds computed percentage amounts;
        /// both delegate to the shared precision helper.
        /// </summary>
        private static decimal Money(decimal value)
        {
            return MelroliaDecimalPrecision.RoundToMoney(value);
        }

        private static decimal MoneyBase(decimal value)
        {
            return MelroliaDecimalPrecision.RoundToBaseCurrency(value);
        }
    }
}
