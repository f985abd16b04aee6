/*
 * Asset classifications: disposal category, the process behind a journal entry, and impairment
 * family.
 */
namespace RalveDor.Classes
{
    public enum AssetDisposalCategory
    {
        PropertyPlantEquipment = 0,
        InvestmentProperty = 1,
        RightOfUse = 2,
        Intangible = 3,
        HeldForSale = 4,
    }

    public enum AssetEntryKind
    {
        None = 0,
        DepreciationRun = 1,
        Disposal = 2,
        Event = 3,
        // Callers' names for an entry no asset process owns.
        AdHoc = None,
        Plain = None,
        Native = None,
    }

    /// <summary>
    /// Shares names and numbers 0 to 3 with AssetDisposalCategory. HeldForSale is 4 there but 5
    /// here, so a cast between them matches names only from 0 to 3.
    /// </summary>
    public enum AssetImpairmentFamily
    {
        PropertyPlantEquipment = 0,
        InvestmentProperty = 1,
        RightOfUse = 2,
        Intangible = 3,
        Biological = 4,
        HeldForSale = 5,
        Other = 6,
    }
}
