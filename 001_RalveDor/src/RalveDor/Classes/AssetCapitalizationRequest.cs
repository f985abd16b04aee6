/*
 * Input for capitalizing an asset: the asset, its target asset, accumulated-depreciation and
 * depreciation-expense accounts, useful life, in-service date and notes.
 */
using System;

namespace RalveDor.Classes
{
    public sealed class AssetCapitalizationRequest
    {
        public int AssetID { get; set; }
        public int TargetAssetAccountID { get; set; }
        public int TargetAccumDepAccountID { get; set; }
        public int TargetDepExpenseAccountID { get; set; }
        public int UsefulLifeMonths { get; set; }
        /// <summary>
        /// Defaults to the local date when the request is created.
        /// </summary>
        public DateTime InServiceDate { get; set; } = DateTime.Today;
        public bool IncludePendingCosts { get; set; } = true;
        public string Notes { get; set; } = string.Empty;
    }
}
