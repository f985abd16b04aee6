/*
 * Data carriers for account-statement lookups, requests and results; only Display on
 * AccountStatementAccountDto computes a value.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppClasses.Accounts
{
    public sealed class AccountStatementAccountDto
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Example: Code "1101" and Name "Cash" give "1101 - Cash". A blank or whitespace Code
        /// gives just the Name.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Code) ? Name : Code + " - " + Name;
    }

    /// <summary>
    /// Also used by AccountBalancesApplicationService for category and cost-center lists, where Id
    /// 0 is the leading no-filter entry.
    /// </summary>
    public sealed class AccountStatementLookupDto
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public sealed class AccountStatementLookupsDto
    {
        public IReadOnlyList<AccountStatementAccountDto> Accounts { get; set; }
        public IReadOnlyList<AccountStatementLookupDto> CostCenters { get; set; }
    }

    public sealed class AccountStatementRequest
    {
        public int AccountId { get; set; }
        public int CostCenterId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public bool StartAfterLastApprovedReconciliation { get; set; }
    }

    public sealed class AccountStatementResult
    {
        public DataTable Rows { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        public decimal ClosingBalance { get; set; }
        public DateTime EffectiveDateFrom { get; set; }
        public DateTime EffectiveDateTo { get; set; }
    }
}
