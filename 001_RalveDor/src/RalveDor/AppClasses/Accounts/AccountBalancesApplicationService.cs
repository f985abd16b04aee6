/*
 * Produces an account-balances report from a trial balance. LoadLookupsAsync collects the
 * parent-account list and the cost-center list that feed the filter choices. BuildAsync turns an
 * AccountBalancesRequest into one row per account with debit, credit and net figures plus running
 * totals. It passes the filters to KashfHisab.Build_TrialBalance, reads the Dt_Trial table back,
 * attaches each account's phone from MelroliaAccountContactService and copies everything into a
 * table shaped by CreateOutputTable. Both public methods do their database work on a thread-pool
 * task and check the cancellation token between stages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Sharing;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Accounts
{
    /// <summary>
    /// Filter input for BuildAsync, which rejects a DateTo whose date falls before DateFrom's date.
    /// </summary>
    public sealed class AccountBalancesRequest
    {
        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }

        /// <summary>
        /// Zero or less is sent to the trial balance as null, so no parent filter applies.
        /// </summary>
        public int ParentAccountId { get; set; }

        /// <summary>
        /// Same zero-means-none rule as ParentAccountId; a positive value also sets the boolean
        /// argument passed to Build_TrialBalance.
        /// </summary>
        public int AccountCatId { get; set; }

        /// <summary>
        /// Handed to KashfHisab unchanged, including 0.
        /// </summary>
        public int CostCenterId { get; set; }
    }

    public sealed class AccountBalancesResult
    {
        public DataTable Rows { get; set; }

        public decimal TotalDebit { get; set; }

        public decimal TotalCredit { get; set; }

        /// <summary>
        /// Sum of the signed per-row nets, so debit-side and credit-side balances offset each
        /// other.
        /// </summary>
        public decimal NetDifference { get; set; }

        public int AccountsCount { get; set; }

        public int WithPhoneCount { get; set; }

        public DateTime DateFrom { get; set; }

        /// <summary>
        /// Date part only; the end-of-day bound used for the query is not stored here.
        /// </summary>
        public DateTime DateTo { get; set; }

        /// <summary>
        /// Stays empty when the trial balance has no rows or no FY_Name extended property.
        /// </summary>
        public string FiscalYearName { get; set; } = string.Empty;
    }

    public sealed class AccountBalancesLookupsDto
    {
        public DataTable ParentAccounts { get; set; }

        /// <summary>
        /// Built from the same table as ParentAccounts, with a leading Id 0 entry meaning no
        /// filter.
        /// </summary>
        public IReadOnlyList<AccountStatementLookupDto> Categories { get; set; } = new List<AccountStatementLookupDto>();

        public IReadOnlyList<AccountStatementLookupDto> CostCenters { get; set; } = new List<AccountStatementLookupDto>();
    }

    public sealed class AccountBalancesApplicationService
    {
        /// <summary>
        /// Runs both lookup queries on one background task. If the token is already cancelled,
        /// Task.Run returns a cancelled task without starting the work.
        /// </summary>
        public Task<AccountBalancesLookupsDto> LoadLookupsAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DataTable parents = LoadParentAccounts();
                var costCenter = new CostCenter();
                // Must run before Dt_Get_Lkp is read below.
                costCenter.Data_Get_Lkp();

                return new AccountBalancesLookupsDto
                {
                    ParentAccounts = parents,
                    Categories = BuildLookupList(parents),
                    CostCenters = BuildCostCenterLookupList(costCenter.Dt_Get_Lkp)
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Reads acc_tree2 limited by the visibility clause for the "receivables" family, ordered
        /// by code. AcID is aliased to Account_ID because BuildLookupList reads that column name.
        /// </summary>
        private static DataTable LoadParentAccounts()
        {
            string visibility = ChartFamilyService.SqlVisibilityClause("receivables");
            string sql = @"SELECT AcID AS Account_ID, AcCode, AcName FROM acc_tree2 WHERE " +
                           visibility + " ORDER BY AcCode ASC";

            var dt = new DataTable("Parents");
            var db = new DatabaseAccess();
            db.GetData(sql, null, dt);
            return dt;
        }

        public Task<AccountBalancesResult> BuildAsync(AccountBalancesRequest request, CancellationToken cancellationToken)
        {
            // These checks run before Task.Run, so bad input throws straight to the caller instead
            // of producing a faulted task.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Only dates are compared, so a one-day range (same date twice) is allowed.
            if (request.DateTo.Date < request.DateFrom.Date)
                throw new InvalidOperationException("تاريخ نهاية المدة يجب أن يكون بعد أو مساوياً لتاريخ البداية.");

            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var kashf = new KashfHisab
                {
                    IncludeChildren = false,
                    DateFrom = request.DateFrom.Date,
                    DateTo = request.DateTo.Date.AddDays(1).AddTicks(-1),
                    CurrentCostCenterID = request.CostCenterId
                };

                // Zero or negative category and parent ids become null. The boolean argument is
                // true only when a category was chosen.
                kashf.Build_TrialBalance(
                    request.AccountCatId > 0 ? request.AccountCatId : (int?)null,
                    KashfHisab.TrialBalanceMode.OnlyWithTransactions,
                    null,
                    request.AccountCatId > 0,
                    request.ParentAccountId > 0 ? request.ParentAccountId : (int?)null);

                DataTable source = kashf.Dt_Trial;
                var result = new AccountBalancesResult
                {
                    Rows = CreateOutputTable(),
                    DateFrom = request.DateFrom.Date,
                    DateTo = request.DateTo.Date
                };

                // An empty trial balance still returns the empty output table with zero totals.
                if (source == null || source.Rows.Count == 0)
                    return result;

                result.FiscalYearName = source.ExtendedProperties.ContainsKey("FY_Name")
                    ? Convert.ToString(source.ExtendedProperties["FY_Name"])
                    : string.Empty;

                cancellationToken.ThrowIfCancellationRequested();
                // Loads contacts for every positive account id in one call. ToDictionary throws if
                // two returned contacts share an AccountId.
                var contacts = MelroliaAccountContactService.LoadMany(source.AsEnumerable()
                        .Select(row => row["Account_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["Account_ID"]))
                        .Where(id => id > 0)
                        .ToList())
                    .ToDictionary(item => item.AccountId, item => item);

                foreach (DataRow row in source.Rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int accountId = row["Account_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["Account_ID"]);
                    decimal debit = row["Total_Debit"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total_Debit"]);
                    decimal credit = row["Total_Credit"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total_Credit"]);
                    decimal net = row["Difference"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Difference"]);
                    // An account with id 0 or no contact gets an empty phone and HasPhone false.
                    contacts.TryGetValue(accountId, out MelroliaAccountContactService.AccountContact contact);
                    string phone = contact == null ? string.Empty : contact.Phone ?? string.Empty;
                    bool hasPhone = contact != null && contact.HasPhone;

                    // Values are positional and must follow CreateOutputTable's column order.
                    result.Rows.Rows.Add(
                        false,
                        accountId,
                        Convert.ToString(row["AcCode"]),
                        Convert.ToString(row["AcName"]),
                        debit,
                        credit,
                        Math.Abs(net),
                        net,
                        net > 0 ? "مدين" : net < 0 ? "دائن" : "متوازن",
                        phone,
                        hasPhone);

                    result.TotalDebit += debit;
                    result.TotalCredit += credit;
                    result.NetDifference += net;
                    result.AccountsCount++;
                    if (hasPhone) result.WithPhoneCount++;
                }

                // Puts the new rows in the Unchanged state, so later edits such as ticking
                // Selected are the only tracked changes.
                result.Rows.AcceptChanges();
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Selected starts false on every row and is left for the caller to set.
        /// </summary>
        private static DataTable CreateOutputTable()
        {
            return new DataTable("AccountBalances")
            {
                Columns =
                {
                    { "Selected", typeof(bool) },
                    { "Account_ID", typeof(int) },
                    { "AcCode", typeof(string) },
                    { "AcName", typeof(string) },
                    { "Total_Debit", typeof(decimal) },
                    { "Total_Credit", typeof(decimal) },
                    { "Balance_Amount", typeof(decimal) },
                    { "Difference", typeof(decimal) },
                    { "Balance_Status", typeof(string) },
                    { "Phone", typeof(string) },
                    { "HasPhone", typeof(bool) }
                }
            };
        }

        /// <summary>
        /// Turns the parent-account table into lookup items behind a fixed Id 0 entry.
        /// </summary>
        private static IReadOnlyList<AccountStatementLookupDto> BuildLookupList(DataTable table)
        {
            var list = new List<AccountStatementLookupDto>
            {
                new AccountStatementLookupDto { Id = 0, Code = string.Empty, Name = "الكل" }
            };
            // A null table yields just the leading entry.
            if (table == null) return list;

            list.AddRange(table.AsEnumerable()
                .Select(row => new AccountStatementLookupDto
                {
                    Id = row["Account_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["Account_ID"]),
                    Code = Convert.ToString(row["AcCode"]),
                    Name = Convert.ToString(row["AcName"])
                })
                .Where(item => item.Id > 0));
            return list;
        }

        /// <summary>
        /// Same shape as BuildLookupList, but reads Cost_ID, Cost_Cat and Cost_Name and uses a
        /// different leading entry.
        /// </summary>
        private static IReadOnlyList<AccountStatementLookupDto> BuildCostCenterLookupList(DataTable table)
        {
            var list = new List<AccountStatementLookupDto>
            {
                new AccountStatementLookupDto { Id = 0, Code = string.Empty, Name = "بدون مركز تكلفة" }
            };
            if (table == null) return list;

            list.AddRange(table.AsEnumerable()
                .Select(row => new AccountStatementLookupDto
                {
                    Id = row["Cost_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["Cost_ID"]),
                    Code = Convert.ToString(row["Cost_Cat"]),
                    Name = Convert.ToString(row["Cost_Name"])
                })
                .Where(item => item.Id > 0));
            return list;
        }
    }
}
