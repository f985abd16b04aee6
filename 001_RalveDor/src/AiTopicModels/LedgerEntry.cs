/*
 * One ledger line: move date, document code, debit and credit amounts and notes.
 */
using System;

namespace AiTopicModels
{
    internal sealed class LedgerEntry
    {
        public DateTime MoveDate { get; set; }
        public string DocCode { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Notes { get; set; }
    }
}
