using System.Linq;
using System.Runtime.CompilerServices;

namespace RalveDor.Models
{
    /// <summary>The members of DaqiqErrorHandling that callers name beside the logging core.</summary>
    public static partial class DaqiqErrorHandling
    {
        /// <summary>The module a log entry names when the caller gives none.</summary>
        public const string DefaultModuleId = nameof(DefaultModuleId);

        /// <summary>Source name of the price and cost resolvers in the log.</summary>
        public const string SRC_PRICE_COST_RESOLVERS = nameof(SRC_PRICE_COST_RESOLVERS);

        /// <summary>The calling member's name, for the operation field of a log entry.</summary>
        public static string MethodName([CallerMemberName] string memberName = "") => memberName;

        /// <summary>The text in the program's language (Arabic); the English one is kept by the caller for reference.</summary>
        public static string Tr(string arabic, string english) => arabic;

        /// <summary>What the program did about a failure, for LogException's <c>did</c>.</summary>
        public static class DidYouMean
        {
            public const string ReviewedUncommittedMayRetry = nameof(ReviewedUncommittedMayRetry);
        }

        /// <summary>Why a failure happened, for LogException's <c>why</c>.</summary>
        public static class Why
        {
            public const string ProcedureFailed = nameof(ProcedureFailed);
        }

        private static string JoinHandlingNotes(params string[] notes)
        {
            string joined = string.Join(" ", notes.Where(n => !string.IsNullOrWhiteSpace(n)));
            return joined.Length == 0 ? null : joined;
        }
    }
}
