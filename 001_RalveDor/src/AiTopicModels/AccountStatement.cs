/*
 * Per-account statement snapshot: identity and contact fields, display labels for type, nature,
 * currency and balance side, and the opening balance, debit and credit totals, resulting balance
 * and credit limit. LastEntryDate is nullable, so an account without entries can leave it empty.
 */
using System;

namespace AiTopicModels
{
    internal sealed class AccountStatement
    {
        public int AccountID { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public string AccountTypeLabel { get; set; }
        public string CategoryName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string NatureLabel { get; set; }
        public string CurrencyLabel { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        public decimal BalanceAmount { get; set; }
        public string BalanceSideLabel { get; set; }
        public decimal CreditLimit { get; set; }
        public DateTime? LastEntryDate { get; set; }
    }
}
