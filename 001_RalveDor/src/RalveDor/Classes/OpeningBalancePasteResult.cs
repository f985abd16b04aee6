/*
 * Carries the result of reading an opening-balance sheet. Matched lines hold the target DataRow
 * with parsed amounts, and rejected or skipped input goes to string lists or counters. A separate
 * options type holds the values used to build a template.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.Classes
{
    /// <summary>Lines read from a pasted or imported opening-balance sheet (OpeningBalanceExcelService).</summary>
    public sealed class OpeningBalancePasteResult
    {
        /// <summary>
        /// Each list is a getter-only property created with the object, so it is never null and
        /// callers can only add to it.
        /// </summary>
        public List<OpeningBalanceMatchedLine> MatchedLines { get; } = new List<OpeningBalanceMatchedLine>();
        public List<string> UnmatchedCodes { get; } = new List<string>();
        public List<string> InvalidAmountLines { get; } = new List<string>();
        public List<string> SkippedMainWithAmount { get; } = new List<string>();
        /// <summary>
        /// The two skip counters are settable, so the reader stores totals here rather than list
        /// entries.
        /// </summary>
        public int SkippedEmptyMainCount { get; set; }
        public int SkippedBlankLeafCount { get; set; }
    }

    public sealed class OpeningBalanceMatchedLine
    {
        /// <summary>
        /// TargetRow holds the matched DataRow itself, so a change made through it reaches that
        /// row's table.
        /// </summary>
        public DataRow TargetRow { get; set; }
        public string AccountCode { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Balance { get; set; }
    }

    public sealed class OpeningBalanceTemplateOptions
    {
        public string OutputPath { get; set; }
        public string CompanyName { get; set; }
        public string FiscalYearText { get; set; }
        /// <summary>
        /// A null AsOfDate means no date was given, as distinct from a default date.
        /// </summary>
        public DateTime? AsOfDate { get; set; }
        public string CostCenterText { get; set; }
        public bool LeafAccountsOnly { get; set; }
    }
}
