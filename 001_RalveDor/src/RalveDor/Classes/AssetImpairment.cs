/*
 * Defines the data passed through an asset impairment loss or reversal. An AssetImpairmentRequest
 * carries the caller's input. An AssetImpairmentPreview holds the looked-up and computed figures,
 * the proposed journal lines and any messages. An AssetImpairmentPostResult reports the outcome of
 * posting. The preview derives its before and after carrying amounts from cost, accumulated
 * depreciation and provision, and it allows posting only when no block reason is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.Classes;

namespace RalveDor.Classes
{
    public sealed class AssetImpairmentEntryLine
    {
        public int AccountID { get; set; }
        public string Account { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    public sealed class AssetImpairmentRequest
    {
        public int AssetID { get; set; }
        public DateTime EffectiveDate { get; set; } = DateTime.Today;
        public bool IsReversal { get; set; }
        public decimal RecoverableAmount { get; set; }
        public int ProvisionAccountID { get; set; }
        public int RemainingLifeMonths { get; set; }
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Only the derived properties compute anything; all other values must be filled in by whoever
    /// builds the preview.
    /// </summary>
    public sealed class AssetImpairmentPreview
    {
        public int AssetID { get; set; }
        public bool IsReversal { get; set; }
        public string KindCaption => IsReversal ? Localization2.UiStrings.ImpairmentReversalCaption() : Localization2.UiStrings.ImpairmentLossCaption();
        public DateTime EffectiveMonth { get; set; }
        public DateTime TestDate { get; set; }
        public bool AfterPostedRun { get; set; }
        public int FiscalYearID { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string FiscalYearName { get; set; } = string.Empty;
        public string CategoryCaption { get; set; } = string.Empty;
        public decimal Cost { get; set; }
        public decimal AccumulatedDepreciation { get; set; }
        public decimal ProvisionBefore { get; set; }
        /// <summary>
        /// The carrying amount is cost less accumulated depreciation less the existing provision,
        /// rounded with RoundMoney; for example, 1000 - 300 - 50 gives 650.
        /// </summary>
        public decimal CarryingBefore => App.FixedAssetPostingHelpers.RoundMoney(Cost - AccumulatedDepreciation - ProvisionBefore);
        public decimal RecoverableAmount { get; set; }
        public decimal RequestedAmount { get; set; }
        public decimal Amount { get; set; }
        public decimal NotionalCarrying { get; set; }
        public decimal ReversalCap { get; set; }
        /// <summary>
        /// A loss adds Amount to the provision and a reversal subtracts it; with ProvisionBefore 50
        /// and Amount 20, a loss gives 70 and a reversal gives 30.
        /// </summary>
        public decimal ProvisionAfter => App.FixedAssetPostingHelpers.RoundMoney(IsReversal ? ProvisionBefore - Amount : ProvisionBefore + Amount);
        /// <summary>
        /// This reads ProvisionAfter, so in the example above a loss lowers the carrying amount to
        /// 630 and a reversal raises it to 670.
        /// </summary>
        public decimal CarryingAfter => App.FixedAssetPostingHelpers.RoundMoney(Cost - AccumulatedDepreciation - ProvisionAfter);
        public decimal MonthlyBefore { get; set; }
        public decimal MonthlyAfter { get; set; }
        public int RemainingMonthsAfter { get; set; }
        public decimal EffectiveResidualAfter { get; set; }
        public int LossAccountID { get; set; }
        public string LossRoleKey { get; set; } = string.Empty;
        public int ProvisionAccountID { get; set; }
        public string ProvisionRoleKey { get; set; } = string.Empty;
        public string ProvisionAccountCaption { get; set; } = string.Empty;
        public List<string> Infos { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<AssetImpairmentEntryLine> EntryLines { get; } = new List<AssetImpairmentEntryLine>();
        public string CardChangeSummary { get; set; } = string.Empty;
        /// <summary>
        /// Left null or empty, posting is allowed; any non-empty text blocks it through CanPost.
        /// </summary>
        public string BlockReason { get; set; }
        public bool CanPost => string.IsNullOrEmpty(BlockReason);
        /// <summary>
        /// Both totals are summed again on each read, so comparing them shows whether the current
        /// entry lines balance.
        /// </summary>
        public decimal EntryDebitTotal => EntryLines.Sum(f => f.Debit);
        public decimal EntryCreditTotal => EntryLines.Sum(f => f.Credit);
    }

    public sealed class AssetImpairmentPostResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public long EventID { get; set; }
        public long RevisionEventID { get; set; }
        public int RegHeadID { get; set; }
        public string RegHeadCode { get; set; } = string.Empty;
    }
}
