/*
 * Holds the computed outcome of capitalizing an asset: the in-service and depreciation dates,
 * fiscal year, source and target accounts, cost made of card cost plus pending costs, the draft
 * entry lines, and info and warning messages. Posting is allowed only while BlockReason is null or
 * empty. Totals and CanPost are recalculated on each read from the current values and lists, so
 * they always match later changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.Classes
{
    public sealed class AssetCapitalizationPreview
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public DateTime InServiceDate { get; set; }
        public DateTime DepreciationStartMonth { get; set; }
        public int FiscalYearID { get; set; }
        public string FiscalYearName { get; set; } = string.Empty;
        public int SourceAccountID { get; set; }
        public string SourceAccountCaption { get; set; } = string.Empty;
        public int TargetAccountID { get; set; }
        public string TargetAccountCaption { get; set; } = string.Empty;
        public bool TargetIsDepreciable { get; set; } = true;
        public decimal CardCost { get; set; }
        public decimal PendingCosts { get; set; }
        /// <summary>
        /// Both parts are added before rounding, e.g. 1000 + 250.5 gives RoundMoney(1250.5), so the
        /// result always follows the rounding rule in RoundMoney.
        /// </summary>
        public decimal TotalCost { get { return App.FixedAssetPostingHelpers.RoundMoney(CardCost + PendingCosts); } }
        public int TargetAccumDepAccountID { get; set; }
        public int TargetDepExpenseAccountID { get; set; }
        public int UsefulLifeMonths { get; set; }
        public decimal SourceBalanceAfter { get; set; }
        /// <summary>
        /// Null by default, so a new preview counts as postable until some check sets a reason.
        /// </summary>
        public string BlockReason { get; set; }
        /// <summary>
        /// The get-only lists are created with the object, so they are never null and callers fill
        /// them with Add rather than replacing them.
        /// </summary>
        public List<AssetAcquisitionCandidate> PendingLines { get; } = new List<AssetAcquisitionCandidate>();
        public bool CanPost { get { return string.IsNullOrEmpty(BlockReason); } }
        public List<AssetImpairmentEntryLine> EntryLines { get; } = new List<AssetImpairmentEntryLine>();
        public List<string> Infos { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Sums are taken over all EntryLines on each read, and an empty list gives 0 for both
        /// debit and credit.
        /// </summary>
        public decimal EntryDebitTotal { get { return EntryLines.Sum(f => f.Debit); } }
        public decimal EntryCreditTotal { get { return EntryLines.Sum(f => f.Credit); } }
        public string CardChangeSummary { get; set; } = string.Empty;
    }
}
