/*
 * Holds the immutable outcome of one LoadAsync call, including its status, query, result, error,
 * elapsed time and generation. ReportLoadErrors turns an exception into a user-facing message: a
 * headline plus, when found, an Arabic-text reason taken from the exception chain.
 */
using System;
using System.Linq;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ReportLoadOutcome<TResult>
    {
        /// <summary>
        /// Internal, so only code in this assembly, such as ReportLoadController, creates outcomes.
        /// </summary>
        internal ReportLoadOutcome(
            ReportLoadStatus status,
            ReportQuery query,
            TResult result,
            Exception error,
            TimeSpan elapsed,
            int generation)
        {
            Status = status;
            Query = query;
            Result = result;
            Error = error;
            Elapsed = elapsed;
            Generation = generation;
        }

        public ReportLoadStatus Status { get; }
        public ReportQuery Query { get; }
        public TResult Result { get; }
        public Exception Error { get; }
        public TimeSpan Elapsed { get; }
        public int Generation { get; }
        public bool IsCompleted { get { return Status == ReportLoadStatus.Completed; } }
    }

    // ArabicReason only accepts Arabic text from plain exception types and
    // walks the inner-exception chain past non-Arabic wrappers; the innermost
    // Arabic message wins.
    public static class ReportLoadErrors
    {
        public static string UserMessage(Exception ex, string fallback)
        {
            // A blank or null fallback is replaced by a localized default, and any other fallback
            // is trimmed.
            string headline = string.IsNullOrWhiteSpace(fallback) ? Localization2.UiStrings.itl() : fallback.Trim();
            string reason = ArabicReason(ex);
            // The reason is added on its own line only when it is non-empty and differs ordinally
            // from the headline, so an identical message is not shown twice.
            if (!string.IsNullOrWhiteSpace(reason) && !string.Equals(reason, headline, StringComparison.Ordinal))
            {
                return headline + Environment.NewLine + reason;
            }
            return headline;
        }

        public static string ArabicReason(Exception ex)
        {
            Exception current = ex;
            string reason = null;
            int depth = 0;
            // depth++ < 8 allows at most eight exceptions, depth 0 through 7, which bounds the
            // walk on long chains.
            for (; current != null && depth++ < 8; current = current.InnerException)
            {
                string message = current.Message ?? string.Empty;
                // A plain Exception matches only by exact type, while subclasses of
                // InvalidOperationException, ArgumentException or ApplicationException, such as
                // ArgumentNullException, also qualify. Null is returned when nothing qualifies.
                if (current.GetType() == typeof(Exception)
                    || current is InvalidOperationException
                    || current is ArgumentException
                    || current is ApplicationException)
                {
                    // A message counts as Arabic if any character lies in the U+0600 to U+06FF
                    // block.
                    if (message.Any(c => c >= '\u0600' && c <= '\u06FF'))
                    {
                        reason = message.Trim();
                    }
                }
            }
            return reason;
        }
    }
}
