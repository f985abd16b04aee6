/*
 * Data holders for a live-database reset. LiveDbImpactSummary carries counts and a date range
 * filled in by other code, and turns them into a multi-line text report and a date-bound
 * confirmation phrase. LiveDbResetTicket records a reset request whose values can only be set from
 * inside this assembly. DemoCleanupResult counts removed and preserved items and formats them with
 * their notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// Nothing in this class computes its counts. Every value comes from its public setters, so the
    /// report is only as accurate as whoever fills it.
    /// </summary>
    public sealed class LiveDbImpactSummary
    {
        public string DatabaseName { get; set; }
        public LiveDbResetScope Scope { get; set; }
        public int TotalTablesSelected { get; set; }
        public int NonEmptyTablesCount { get; set; }
        public long TotalRowsToDelete { get; set; }
        public long InvoicesCount { get; set; }
        public long RegsHeadCount { get; set; }
        public long SanadHeadCount { get; set; }
        public long ItemTransactionsCount { get; set; }
        public long CostLayersCount { get; set; }
        public long NonSystemAccountsToDelete { get; set; }
        public DateTime? EarliestOperationDate { get; set; }
        public DateTime? LatestOperationDate { get; set; }
        public int OpenPosShiftsCount { get; set; }
        public int UnpostedRegsCount { get; set; }

        /// <summary>
        /// Keys are compared case-insensitively, so "Items" and "items" land in the same entry.
        /// </summary>
        public Dictionary<string, long> TableRowCounts { get; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts with five table names but stays a mutable list, so callers can add or remove
        /// entries. The report's last line prints whatever it holds at that moment, joined by ", ".
        /// </summary>
        public List<string> ProtectedTablesPreserved { get; } = new List<string> { "items", "people", "salesmen", "units", "stores" };

        /// <summary>
        /// Recomputed on every read from the local DateTime.Now date. A phrase shown just before
        /// midnight no longer matches one read after it. A null database name becomes empty and
        /// surrounding spaces are trimmed, so " Shop " and "Shop" give the same phrase. Invariant
        /// culture keeps the date digits and separators fixed whatever the UI culture.
        /// </summary>
        public string ExpectedConfirmationPhrase =>
            "\u0646\u06cc\u0633\u062a_\u06a9\u0646" + (DatabaseName ?? string.Empty).Trim() + "\u0627\u0644\u0622\u0646_\u0645\u06cc\u200c\u062e\u0648\u0627\u0647\u0645-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lines are appended in a fixed order. The total row count uses N0 with invariant culture,
        /// so 1234567 prints as "1,234,567".
        /// </summary>
        public string FormatArabicSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("\u0628\u0627\u0646\u06a9 \u0647\u062f\u0641: " + DatabaseName);
            sb.AppendLine("\u062c\u062f\u0627\u0648\u0644 \u0627\u0646\u062a\u062e\u0627\u0628\u200c\u0634\u062f\u0647: " + TotalTablesSelected + " \u062c\u062f\u0648\u0644\u060c \u063a\u06cc\u0631\u062e\u0627\u0644\u06cc: " + NonEmptyTablesCount);
            sb.AppendLine("\u062c\u0645\u0639 \u0631\u06a9\u0648\u0631\u062f\u0647\u0627\u06cc\u06cc \u06a9\u0647 \u062d\u0630\u0641 \u0645\u06cc\u200c\u0634\u0648\u0646\u062f: " + TotalRowsToDelete.ToString("N0", CultureInfo.InvariantCulture) + " \u0633\u0637\u0631");
            sb.AppendLine("\u0641\u0627\u06a9\u062a\u0648\u0631\u200c\u0647\u0627: " + InvoicesCount + "  /  \u0627\u0633\u0646\u0627\u062f: " + RegsHeadCount + "  /  \u0633\u0646\u062f\u0647\u0627: " + SanadHeadCount);
            sb.AppendLine("\u062a\u0631\u0627\u06a9\u0646\u0634\u200c\u0647\u0627: " + ItemTransactionsCount + "  /  \u0644\u0627\u06cc\u0647\u200c\u0647\u0627\u06cc \u062a\u0645\u0627\u0645\u200c\u0634\u062f\u0647: " + CostLayersCount);
            // The accounts line appears only when the count is positive, so zero omits it
            // entirely.
            if (NonSystemAccountsToDelete > 0)
                sb.AppendLine("\u062d\u0633\u0627\u0628\u200c\u0647\u0627\u06cc \u0645\u0634\u062a\u0631\u06cc/\u0645\u0646\u0641\u0631\u062f (\u063a\u06cc\u0631\u0633\u06cc\u0633\u062a\u0645\u06cc) \u0642\u0627\u0628\u0644 \u062d\u0630\u0641: " + NonSystemAccountsToDelete);
            // Printed when either bound is set. A missing side shows as "ND", and the line is
            // skipped only when both are null.
            if (EarliestOperationDate.HasValue || LatestOperationDate.HasValue)
                sb.AppendLine("\u0628\u0627\u0632\u0647 \u062a\u0627\u0631\u06cc\u062e\u06cc \u062f\u0627\u062f\u0647: " + (EarliestOperationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "ND") + " \u062a\u0627 " + (LatestOperationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "ND"));
            sb.AppendLine("\u0634\u06cc\u0641\u062a\u200c\u0647\u0627\u06cc POS \u0628\u0627\u0632: " + OpenPosShiftsCount + "  /  \u0627\u0633\u0646\u0627\u062f \u067e\u0633\u062a\u200c\u0646\u0634\u062f\u0647: " + UnpostedRegsCount);
            sb.AppendLine("\u062c\u062f\u0627\u0648\u0644 \u06a9\u0627\u0646\u0627\u0644 \u062d\u0630\u0641 \u0646\u0645\u06cc\u200c\u0645\u0627\u0646\u0646\u062f: " + string.Join(", ", ProtectedTablesPreserved));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Setters are internal, so only code in the same assembly can fill a ticket. This class itself
    /// checks neither expiry nor signature.
    /// </summary>
    public sealed class LiveDbResetTicket
    {
        public string TicketId { get; internal set; }
        public string DatabaseName { get; internal set; }
        public string DatabaseFingerprint { get; internal set; }
        public LiveDbResetScope Scope { get; internal set; }
        public IReadOnlyList<string> TargetTables { get; internal set; }
        public bool ClearNonSystemAccounts { get; internal set; }
        public int AdminUserId { get; internal set; }
        public string AdminUserName { get; internal set; }
        public string Reason { get; internal set; }
        public DateTime IssuedAtUtc { get; internal set; }
        public DateTime ExpiresAtUtc { get; internal set; }
        public string Signature { get; internal set; }
    }

    public sealed class DemoCleanupResult
    {
        public int Removed { get; internal set; }
        public int Preserved { get; internal set; }
        /// <summary>
        /// The private setter only stops the list from being replaced. Any caller can still add
        /// notes to it.
        /// </summary>
        public List<string> Notes { get; private set; } = new List<string>();
        /// <summary>
        /// Shows at most the first 12 notes, joined by " / ". With no notes the text ends in a
        /// trailing " / ".
        /// </summary>
        public string Description =>
            "\u062d\u0630\u0641: " + Removed + " / \u062d\u0641\u0638\u200c\u0634\u062f\u0647: " + Preserved + " / " + string.Join(" / ", Notes.Take(12));
    }
}
