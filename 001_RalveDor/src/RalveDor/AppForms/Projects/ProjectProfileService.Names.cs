/*
 * Declares string constants on ProjectProfileService for revenue methods, revenue-method codes,
 * posting operation codes and a platform SQL key, each equal to its own identifier.
 */
namespace RalveDor.AppForms.Projects
{
    // Names its callers use whose values were not shipped: each returns its own name.
    public sealed partial class ProjectProfileService
    {
        public const string METHOD_PERCENT_COMPLETED = "METHOD_PERCENT_COMPLETED";
        public const string METHOD_MEASURE_OF_WORK = "METHOD_MEASURE_OF_WORK";
        public const string METHOD_ACTUAL_COST = "METHOD_ACTUAL_COST";
        public const string METHOD_UNIT_PRODUCTION = "METHOD_UNIT_PRODUCTION";
        /// <summary>
        /// Nested classes group the codes, so callers write
        /// ProjectProfileService.RevenueMethodCodes.ManualAar and the like.
        /// </summary>
        public static class RevenueMethodCodes
        {
            public const string CertifiedLegacy = "CertifiedLegacy";
            public const string MeasuredLegacy = "MeasuredLegacy";
            public const string CostPlusLegacy = "CostPlusLegacy";
            public const string ManualLegacy = "ManualLegacy";
            public const string ManualAar = "ManualAar";
        }
        public static class PostingOperationCodes
        {
            public const string ProjectCustomerReceivable = "ProjectCustomerReceivable";
            public const string ProjectWipAccount = "ProjectWipAccount";
        }
        /// <summary>
        /// The constant holds only its name, not SQL text.
        /// </summary>
        public static class PlatformSql
        {
            public const string AccountCodeById = "AccountCodeById";
        }
    }
}
