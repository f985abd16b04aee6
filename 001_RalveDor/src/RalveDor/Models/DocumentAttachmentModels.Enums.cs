/*
 * Declares seven separate enums covering attachments, landed-cost allocation, navigation items,
 * price aggregation and report grouping. Every member carries an explicit value, and only
 * LandedCostBasis starts at 1.
 */
using System;

namespace RalveDor.Models
{
    public enum DocumentAttachmentStorageMode
    {
        SystemOnly = 0,
        UserOnly = 1,
        SystemAndUser = 2
    }

    public enum DocumentAttachmentSourceType
    {
        File = 0,
        Image = 1,
        Pdf = 2,
        Scanner = 3
    }

    public enum DocumentAttachmentDeleteMode
    {
        RemoveLinkOnly = 0,
        DeleteLinkAndArchivedFile = 1,
        Cancel = 2
    }

    /// <summary>
    /// Starting at 1 means default(LandedCostBasis), which is 0, matches neither Value nor
    /// Quantity.
    /// </summary>
    public enum LandedCostBasis
    {
        /// <summary>Allocate each additional-cost document by line value.</summary>
        Value = 1,

        /// <summary>Allocate each additional-cost document by line quantity, independent of unit
        /// price.</summary>
        Quantity = 2
    }

    public enum NavItemKind
    {
        Screen = 0,
        Dialog = 1,
        Action = 2
    }

    public enum PriceAgg
    {
        Min = 0,
        Max = 1,
        Avg = 2,
        FirstNonZero = 3,
        LastNonZero = 4
    }

    public enum ReportCategory
    {
        Analytical = 0,
        Accounts = 1,
        Projects = 2,
        Financial = 3,
        Control = 4,
        Operational = 5,
        Inventory = 6,
        QuickAccess = 7
    }
}
