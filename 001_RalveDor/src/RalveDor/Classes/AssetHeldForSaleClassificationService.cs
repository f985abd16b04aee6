/*
 * Two data-only classes: a request that carries an asset ID, a declassify flag, target and
 * provision account IDs, two amounts, remaining months, a date and notes, and a preview that holds
 * computed figures, captions, catch-up months, entry lines and messages. The only logic is in the
 * preview's derived getters, which recompute a caption, a can-post flag and debit and credit
 * totals from stored state on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Input for one classification or declassification request; every property is settable, and
    /// only EffectiveDate and Notes have non-default initial values.
    /// </summary>
    public sealed class AssetHeldForSaleRequest
    {
        public int AssetID { get; set; }

        public bool IsDeclassify { get; set; }

        public int TargetAccountID { get; set; }

        public decimal FairValueLessCostsToSell { get; set; }

        public decimal RecoverableAmount { get; set; }

        public int ProvisionAccountID { get; set; }

        public int RemainingLifeMonths { get; set; }

        /// <summary>
        /// DateTime.Today is read when each request is constructed, so an unset date is that day's
        /// local date with a zero time part.
        /// </summary>
        public DateTime EffectiveDate { get; set; } = DateTime.Today;

        public string Notes { get; set; } = string.Empty;
    }

    public sealed class AssetHeldForSalePreview
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public int FiscalYearID { get; set; }
        public string FiscalYearName { get; set; } = string.Empty;
        public DateTime EffectiveMonth { get; set; }

        public bool IsDeclassify { get; set; }
        /// <summary>
        /// Nothing is stored here; each read chooses one of two UI strings from IsDeclassify.
        /// </summary>
        public string KindCaption { get => IsDeclassify ? UiStrings.CGQ() : UiStrings.CGp(); }

        public decimal Cost { get; set; }
        public decimal AccumulatedBefore { get; set; }
        public decimal CatchUpDepreciation { get; set; }
        public decimal ProvisionBefore { get; set; }
        public decimal CarryingAmount { get; set; }
        public decimal FairValueLessCostsToSell { get; set; }
        public decimal WriteDown { get; set; }
        public decimal NotionalCarrying { get; set; }
        public decimal NotionalDepreciation { get; set; }
        public decimal RecoverableAmount { get; set; }
        public decimal Measurement { get; set; }
        public decimal ResultAmount { get; set; }
        public bool ResultIsGain { get; set; }
        public int TargetAccountID { get; set; }
        public string TargetAccountCaption { get; set; } = string.Empty;
        public int ProvisionAccountID { get; set; }
        public string ProvisionAccountCaption { get; set; } = string.Empty;
        public int ResultAccountID { get; set; }
        public string ResultRoleKey { get; set; } = string.Empty;
        public int RestoreAssetAccountID { get; set; }
        public int RestoreAccumAccountID { get; set; }
        public int RestoreExpenseAccountID { get; set; }
        public string CardChangeSummary { get; set; } = string.Empty;
        public int RemainingMonthsAfter { get; set; }
        public decimal PostedRunsTotal { get; set; }
        /// <summary>
        /// The getter-only list cannot be replaced, but callers can add or remove its tuples; it
        /// starts empty.
        /// </summary>
        public List<(int LogID, int FiscalYearID, decimal Amount)> CatchUpMonths { get; } = new List<(int LogID, int FiscalYearID, decimal Amount)>();
        public string BlockReason { get; set; }
        /// <summary>
        /// A null or empty BlockReason gives true, and any non-empty text gives false, so setting a
        /// reason is enough to block posting.
        /// </summary>
        public bool CanPost { get { return string.IsNullOrEmpty(BlockReason); } }
        public List<string> Infos { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<AssetImpairmentEntryLine> EntryLines { get; } = new List<AssetImpairmentEntryLine>();
        /// <summary>
        /// Both totals are summed from EntryLines on each read; an empty list gives 0 for each, and
        /// lines with debits 100 and 0 give 100.
        /// </summary>
        public decimal EntryDebitTotal { get { return EntryLines.Sum(f => f.Debit); } }
        public decimal EntryCreditTotal { get { return EntryLines.Sum(f => f.Credit); } }
    }
}
