/*
 * Groups string constants made with nameof, so each value is its own member name. Nested static
 * classes only sort the names into groups. Being const, the values are compiled into callers,
 * which must be rebuilt to see a change.
 */
namespace RalveDor.Models
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqConstants
    {
        public const string AmountDisplayFormat = nameof(AmountDisplayFormat);
        public const string AmountInputFormat = nameof(AmountInputFormat);
        public const string ChartFamilyExtraKey = nameof(ChartFamilyExtraKey);
        public const string DateUiFormat = nameof(DateUiFormat);
        public const string IndustryModuleEnabledKey = nameof(IndustryModuleEnabledKey);
        /// <summary>
        /// The leading underscore and the mixed case are part of the value, exactly as written.
        /// </summary>
        public const string _GeneralLedgerFilter_startDate = nameof(_GeneralLedgerFilter_startDate);

        /// <summary>
        /// Nesting does not add to the value. DaqiqConstants.Aliases.BudgetNumber is just
        /// "BudgetNumber", and the same holds for Params, Settings, Sql and Tables.
        /// </summary>
        public static class Aliases
        {
            public const string BudgetNumber = nameof(BudgetNumber);
        }

        public static class Params
        {
            public const string RetainedAt = nameof(RetainedAt);
        }

        public static class Settings
        {
            public const string ChartCheckTolerance = nameof(ChartCheckTolerance);
            public const string MaterializeAllChartFamilies = nameof(MaterializeAllChartFamilies);
        }

        public static class Sql
        {
            public const string PeriodId = nameof(PeriodId);
        }

        public static class Tables
        {
            public const string Accounts = nameof(Accounts);
            public const string CashRegisters = nameof(CashRegisters);
            public const string PostingAccountSettings = nameof(PostingAccountSettings);
        }
    }
}
