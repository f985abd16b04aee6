/*
 * Holds one measured snapshot of schema health and turns its raw fields into three pass/fail
 * verdicts. NeedsAction becomes true as soon as any one of VersionOk, ObjectsOk or DefinersOk
 * fails.
 */
using System;
using RalveDor.AppClasses.SystemTools;

namespace App.Transfers.Views;

/// <summary>
/// Snapshot of the database schema's health: version state, schema objects
/// and definer checks, with the derived verdicts.
/// </summary>
internal sealed class SchemaStatus
{
    public MelroliaDatabaseVersionState State { get; set; }
    public string DatabaseVersion { get; set; }
    public string AppVersion { get; set; }
    public MelroliaSchemaObjectsReport Objects { get; set; }
    public string ChartStandard { get; set; }
    public string SchemaVersion { get; set; }
    public string SchemaSource { get; set; }
    public int RootDefinedViews { get; set; }
    public int RootDefinedTriggers { get; set; }
    public bool InvoiceDetailsViewIncomplete { get; set; }
    public string DefinerReadError { get; set; }
    public DateTime MeasuredAt { get; set; }

    public bool VersionOk
        => State == MelroliaDatabaseVersionState.Current;

    /// <summary>
    /// A null Objects report counts as a failure, not as an unknown result.
    /// </summary>
    public bool ObjectsOk
        => Objects != null && !Objects.IsIncomplete;

    /// <summary>
    /// A single root-defined view or trigger, an incomplete invoice details view, or any recorded
    /// read error fails this check.
    /// </summary>
    public bool DefinersOk
        => RootDefinedViews == 0
        && RootDefinedTriggers == 0
        && !InvoiceDetailsViewIncomplete
        && DefinerReadError == null;

    public bool NeedsAction
        => !VersionOk
        || !ObjectsOk
        || !DefinersOk;
}
