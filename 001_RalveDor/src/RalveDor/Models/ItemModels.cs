global using MelroliaCostPolicyCode = RalveDor.Models.DaqiqCostPolicyCode;
using RalveDor.AppClasses.Items.Identity;
using System.ComponentModel.DataAnnotations;
using RalveDor.AppClasses.Core;
using RalveDor.Classes;

namespace RalveDor.Models
{
    public enum BulkPriceChangeKind
    {
        /// <summary>Adjust by percent. Negative percents reduce, positive increases.</summary>
        Percent = 0,

        /// <summary>Adjust by a flat amount.</summary>
        Amount = 1
    }

    public enum BulkPriceField
    {
        PurPrice = 0,
        SalePrice1 = 1,
        SalePrice2 = 2,
        SalePrice3 = 3,
        SalePrice4 = 4
    }

    /// <summary>
    /// FIFO at 0 and weighted average at 1 match DaqiqCostPolicyCode. LastPurchase and
    /// FixedPurPrice have no code counterpart.
    /// </summary>
    public enum CostPolicy
    {
        FIFO = 0,
        WeightedAverage = 1,
        LastPurchase = 2,
        FixedPurPrice = 3
    }

    /// Cost policy code ('FIFO' / 'WAVG').
    public enum DaqiqCostPolicyCode
    {
        FIFO = 0,
        WAVG = 1,
        /// <summary>The policy PurchaseLandedCostService checks to restrict a landed cost to its own invoice's layers.</summary>
        DAQIQ = 2
    }
}
