/*
 * Holds the figures of a fixed-asset register: one row per asset with cost, accumulated
 * depreciation and impairment movements from opening to closing, groups that total rows, and a
 * result that carries rows, three groupings and notes. Nothing here fills the lists. Every total
 * on a group or on the result is re-summed from its Rows on each read, so totals follow whatever
 * rows were added and are zero for an empty list. Net book values are rounded per row to three
 * decimals, and group and result totals add those rounded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppReports.Assets
{
    /// <summary>One asset's full register line for the period.</summary>
    public sealed class AssetRegisterRow
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClassName { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public int AssetAccountID { get; set; }
        public string AssetAccountCode { get; set; } = string.Empty;
        public string AssetAccountName { get; set; } = string.Empty;
        public int AccumDepAccountID { get; set; }
        public string AccumAccountCode { get; set; } = string.Empty;
        public int DepExpenseAccountID { get; set; }
        public string ExpenseAccountCode { get; set; } = string.Empty;
        public int ProvisionAccountID { get; set; }
        public DateTime AcquisitionDate { get; set; }
        public DateTime? DisposalDate { get; set; }
        public string Status { get; set; } = string.Empty;
        public string StatusCaption { get; set; } = string.Empty;
        public string SerialNo { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Custodian { get; set; } = string.Empty;
        public int UsefulLifeMonths { get; set; }
        public string MethodCaption { get; set; } = string.Empty;

        /// <summary>
        /// Cost movements for the period; ClosingCost is stored as given by the row's builder and
        /// is not computed from the other cost figures here.
        /// </summary>
        public decimal OpeningCost { get; set; }
        public decimal Additions { get; set; }
        public decimal Disposals { get; set; }
        public decimal TransferredToHeldForSale { get; set; }
        public decimal ClosingCost { get; set; }

        /// <summary>
        /// Accumulated depreciation movements, likewise stored independently, with
        /// ClosingAccumulated not derived from the opening and period values in this class.
        /// </summary>
        public decimal OpeningAccumulated { get; set; }
        public decimal DepreciationOfPeriod { get; set; }
        public decimal AccumulatedRemoved { get; set; }
        public decimal ClosingAccumulated { get; set; }

        /// <summary>
        /// Impairment movements, again stored as given; ClosingImpairment is read directly by the
        /// net book value formulas below.
        /// </summary>
        public decimal OpeningImpairment { get; set; }
        public decimal ImpairmentLoss { get; set; }
        public decimal ImpairmentReversal { get; set; }
        public decimal ImpairmentReleased { get; set; }
        public decimal ClosingImpairment { get; set; }

        /// <summary>
        /// Closing cost minus closing accumulated depreciation minus closing impairment, rounded to
        /// three decimals with midpoints away from zero; e.g. 100 - 40.0005 - 0 = 59.9995, which
        /// becomes 60.000.
        /// </summary>
        public decimal NetBookValue => Math.Round(ClosingCost - ClosingAccumulated - ClosingImpairment, 3, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Same formula on the opening columns, so the two values give the asset's carrying amount
        /// at both ends of the period.
        /// </summary>
        public decimal OpeningNetBookValue => Math.Round(OpeningCost - OpeningAccumulated - OpeningImpairment, 3, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Set by whoever builds the row; it is not derived from DisposalDate here.
        /// </summary>
        public bool IsDisposedInPeriod { get; set; }
    }

    public sealed class AssetRegisterGroup
    {
        public string Key { get; set; } = string.Empty;   // class name / cost centre / account
        public string Caption { get; set; } = string.Empty;
        /// <summary>
        /// Get-only list: callers add rows to it instead of replacing it, and every total below is
        /// recomputed from it on each access.
        /// </summary>
        public List<AssetRegisterRow> Rows { get; } = new List<AssetRegisterRow>();

        public decimal OpeningCost => Rows.Sum(h => h.OpeningCost);
        public decimal Additions => Rows.Sum(h => h.Additions);
        public decimal Disposals => Rows.Sum(h => h.Disposals);
        public decimal TransferredToHeldForSale => Rows.Sum(h => h.TransferredToHeldForSale);
        public decimal ClosingCost => Rows.Sum(h => h.ClosingCost);
        public decimal OpeningAccumulated => Rows.Sum(h => h.OpeningAccumulated);
        public decimal DepreciationOfPeriod => Rows.Sum(h => h.DepreciationOfPeriod);
        public decimal AccumulatedRemoved => Rows.Sum(h => h.AccumulatedRemoved);
        public decimal ClosingAccumulated => Rows.Sum(h => h.ClosingAccumulated);
        public decimal OpeningImpairment => Rows.Sum(h => h.OpeningImpairment);
        public decimal ImpairmentLoss => Rows.Sum(h => h.ImpairmentLoss);
        public decimal ImpairmentReversal => Rows.Sum(h => h.ImpairmentReversal);
        public decimal ImpairmentReleased => Rows.Sum(h => h.ImpairmentReleased);
        public decimal ClosingImpairment => Rows.Sum(h => h.ClosingImpairment);
        /// <summary>
        /// Adds the already-rounded row values, so it can differ in the last decimal from this
        /// group's ClosingCost - ClosingAccumulated - ClosingImpairment.
        /// </summary>
        public decimal NetBookValue => Rows.Sum(h => h.NetBookValue);
    }

    public sealed class AssetRegisterResult
    {
        public DateTime AsOfDate { get; set; }
        public DateTime FromDate { get; set; }
        public List<AssetRegisterRow> Rows { get; } = new List<AssetRegisterRow>();
        /// <summary>
        /// Three separate grouping lists; nothing here keeps them consistent with Rows, so the
        /// caller fills each one.
        /// </summary>
        public List<AssetRegisterGroup> ByClass { get; } = new List<AssetRegisterGroup>();
        public List<AssetRegisterGroup> ByCostCenter { get; } = new List<AssetRegisterGroup>();
        public List<AssetRegisterGroup> ByAccount { get; } = new List<AssetRegisterGroup>();
        public List<string> Notes { get; } = new List<string>();

        public int AssetCount => Rows.Count;
        public decimal TotalCost => Rows.Sum(f => f.ClosingCost);
        public decimal TotalAccumulated => Rows.Sum(f => f.ClosingAccumulated);
        public decimal TotalImpairment => Rows.Sum(f => f.ClosingImpairment);
        /// <summary>
        /// Sum of per-row rounded net book values, with the same possible last-decimal difference
        /// as the group total.
        /// </summary>
        public decimal TotalNetBookValue => Rows.Sum(f => f.NetBookValue);
        public decimal TotalDepreciationOfPeriod => Rows.Sum(f => f.DepreciationOfPeriod);
    }
}
