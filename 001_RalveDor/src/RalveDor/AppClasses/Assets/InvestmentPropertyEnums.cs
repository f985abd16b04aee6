namespace RalveDor.AppClasses.Assets
{
    // Written from their callers: the fair-value hierarchy level is stored as its number (1..3).
    public enum ValuationHierarchyLevel { Level1 = 1, Level2 = 2, Level3 = 3 }

    public enum InvestmentPropertyAccountingPolicy { CostModelWithFairValueDisclosure = 0 }
}
