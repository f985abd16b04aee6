/*
 * Groups identifier-valued string constants into nested static classes under Col, one per table
 * area, so callers write paths such as Col.Items.PrimaryId.
 */
namespace RalveDor
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class Col
    {
        public static class ChartOfAccounts
        {
            /// <summary>
            /// nameof drops the enclosing class, so ChartOfAccounts, Currency, Items, ItemsCategory
            /// and Stores all give the same "PrimaryId". Only CostCenter and Units use distinct
            /// names.
            /// </summary>
            public const string PrimaryId = nameof(PrimaryId);
        }
        public static class CostCenter
        {
            public const string IDCenter = nameof(IDCenter);
        }
        public static class Currency
        {
            public const string PrimaryId = nameof(PrimaryId);
        }
        public static class Items
        {
            public const string PrimaryId = nameof(PrimaryId);
        }
        public static class ItemsCategory
        {
            public const string PrimaryId = nameof(PrimaryId);
        }
        public static class Keys
        {
            public const string PrimaryColumn = nameof(PrimaryColumn);
        }
        public static class Units
        {
            public const string IDUnit = nameof(IDUnit);
        }
        public static class Stores
        {
            public const string PrimaryId = nameof(PrimaryId);
        }
    }
}
