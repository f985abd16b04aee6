/*
 * Groups fixed names for item queries into small static classes. Each string constant, and each
 * value returned by Count() and Sum(), equals the text of its own identifier. For example,
 * CountBuilder.Count() returns "Count" on every call.
 */
namespace RalveDor.AppClasses.Items
{
    // Names OpeningBatchQueryService uses whose values were not shipped: each returns its own name.
    public static class OpeningInboundConstants
    {
        /// <summary>
        /// Nested classes, so callers write the full path, such as
        /// OpeningInboundConstants.Sql.GetBatchLinesOutbound.
        /// </summary>
        public static class Sql
        {
            public const string CheckBatchExistsOutbound = "CheckBatchExistsOutbound";
            public const string GetBatchHeaderOutbound = "GetBatchHeaderOutbound";
            public const string GetBatchLinesOutbound = "GetBatchLinesOutbound";
        }

        public static class P
        {
            public const string BatchRef = "BatchRef";
        }
    }

    public static class AccordConstants
    {
        /// <summary>
        /// The enum members take the integer values 0 to 3 in declaration order. Reordering them
        /// changes any integer value that is stored or compared.
        /// </summary>
        public enum Cols { AmountLc, BatchCreatedAton, BatchCreatedItemRecordCount, BatchCreatedUserName }
    }

    public static class SerialsConstants
    {
        public enum Cols { sys_desc }
    }

    public static class MoveConstants
    {
        public enum Cols { SplitAt }
    }

    public static class CountBuilder
    {
        public static string Count() => nameof(Count);
    }

    public static class replenConsNeedItemBalance
    {
        public static string Sum() => nameof(Sum);
    }
}
