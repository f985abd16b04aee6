/*
 * Holds the plain data shapes of the maintenance reports. These are health check rows and their
 * per-status counts, the structure inspection result, and the invoice-accounting test rows with
 * their offending records. Apart from the IsJournal property and the empty Offenders list, the
 * types carry no logic. The global aliases let the Melrolia names stand for the health result and
 * summary types across the whole project.
 */
global using MelroliaHealthCheckResult = RalveDor.AppForms.SystemTools.DaqiqHealthCheckResult;
global using MelroliaSystemHealthSummary = RalveDor.AppForms.SystemTools.DaqiqSystemHealthSummary;
using System;
using System.Collections.Generic;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>One row of the system health check.</summary>
    public sealed class DaqiqHealthCheckResult
    {
        /// <summary>Row number in the report, set after all checks ran.</summary>
        public int No { get; set; }
        public string GroupName { get; set; }
        public string CheckName { get; set; }
        /// <summary>
        /// Status is the typed value and StatusText the text shown for it; nothing here keeps the
        /// two in step.
        /// </summary>
        public DaqiqHealthStatus Status { get; set; }
        public string StatusText { get; set; }
        /// <summary>
        /// The number a check reports, held as long.
        /// </summary>
        public long CountValue { get; set; }
        public string Details { get; set; }
        public string SuggestedFix { get; set; }
        public string TechnicalDetails { get; set; }
        public DateTime CheckedAt { get; set; }
    }

    /// <summary>How many health rows ended in each status.</summary>
    public class DaqiqSystemHealthSummary
    {
        public int Total { get; set; }
        public int Success { get; set; }
        public int Warning { get; set; }
        public int Danger { get; set; }
        public int Error { get; set; }
    }

    /// <summary>
    /// Adds no members. It gives the inspection result's summary its own type while keeping the
    /// same counts.
    /// </summary>
    public sealed class DaqiqMaintenanceHealthSummary : DaqiqSystemHealthSummary
    {
    }

    /// <summary>The structure inspection: health rows, schema version and definer findings.</summary>
    public sealed class DaqiqMaintenanceStructureInspectionResult
    {
        /// <summary>
        /// No initializer, so the list stays null until assigned.
        /// </summary>
        public List<DaqiqHealthCheckResult> HealthRows { get; set; }
        public DaqiqMaintenanceHealthSummary HealthSummary { get; set; }
        public DaqiqDatabaseVersionState VersionState { get; set; }
        public string DatabaseVersion { get; set; }
        public string AppVersion { get; set; }
        public DaqiqSchemaObjectsReport SchemaObjects { get; set; }
        public int RootDefinedViewsCount { get; set; }
        public int RootDefinedTriggersCount { get; set; }
        public bool InvoiceDetailsViewIncomplete { get; set; }
        /// <summary>
        /// A stored flag, not computed from the counts or rows above.
        /// </summary>
        public bool NeedsAction { get; set; }
        public string Details { get; set; }
        public string TechnicalDetails { get; set; }
        public string ReferralMessage { get; set; }
    }
}

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>One row of the invoice-accounting test suite, with a sample of the records that fail it.</summary>
    public sealed class MelroliaInvoiceAccountingTestResult
    {
        public int No { get; set; }
        public string GroupName { get; set; }
        public string TestName { get; set; }
        public DaqiqInvoiceTestStatus Status { get; set; }
        public string StatusText { get; set; }
        public long CountValue { get; set; }
        public string Details { get; set; }
        public string SuggestedFix { get; set; }
        public DateTime CheckedAt { get; set; }
        /// <summary>
        /// Starts as an empty list, so a result with no failing records still has a list to
        /// iterate.
        /// </summary>
        public List<MelroliaOffendingRecord> Offenders { get; set; } = new List<MelroliaOffendingRecord>();
    }

    /// <summary>
    /// Same counts as DaqiqSystemHealthSummary, but a separate type that does not derive from it.
    /// </summary>
    public sealed class MelroliaInvoiceAccountingTestSummary
    {
        public int Total { get; set; }
        public int Success { get; set; }
        public int Warning { get; set; }
        public int Danger { get; set; }
        public int Error { get; set; }
    }

    /// <summary>A record that fails a test: an invoice, a journal entry or another document.</summary>
    public sealed class MelroliaOffendingRecord
    {
        public string DocumentType { get; set; }
        public long RecordId { get; set; }
        public string Code { get; set; }
        public string Reference { get; set; }
        public decimal Amount { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Evaluated on each read by an exact, case-sensitive comparison of DocumentType with the
        /// localized journal label. The type text must therefore be stored exactly as that label
        /// returns it.
        /// </summary>
        public bool IsJournal => DocumentType == Localization2.UiStrings.JournalDocumentType();
    }
}
