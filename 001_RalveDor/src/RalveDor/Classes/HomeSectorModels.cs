/*
 * Home screen sector types: card tones, the sector mode, and the string keys for home tab parts.
 */
namespace RalveDor.Classes
{
    /// <summary>
    /// Emerald is 0 and so the default tone; Danger is 4 and Neutral 5.
    /// </summary>
    public enum HomeSectorCardTone
    {
        Emerald = 0,
        Amber = 1,
        Blue = 2,
        Violet = 3,
        Danger = 4,
        Neutral = 5,
        Rose = 6,
    }

    public enum HomeSectorMode
    {
        /// <summary>
        /// DailyOperations is zero and so the default sector mode.
        /// </summary>
        /// <summary>No sector snapshot yet; the home view keeps its notification-driven pills.</summary>
        Unknown = -1,
        DailyOperations = 0,
        AccountingOffice = 1,
        Contracting = 2,
    }

    /// <summary>
    /// Keys for home tab parts, each a literal with the home. prefix. Changing one changes which
    /// part it names.
    /// </summary>
    public static class HomeTabParts
    {
        public const string NoFiscalYear = "home.nofiscalyear";
        public const string Company = "home.company";
        public const string FiscalYear = "home.fiscalyear";
        public const string AsOfDate = "home.asofdate";
        public const string Items = "home.items";
        public const string Quantities = "home.quantities";
        public const string Inventory = "home.inventory";
        public const string Balances = "home.balances";
        public const string Income = "home.income";
        public const string Trend = "home.trend";
        public const string CashDefinition = "home.cashdefinition";
    }
}
