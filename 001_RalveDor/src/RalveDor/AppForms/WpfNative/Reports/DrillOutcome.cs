/*
 * Holds immutable result and permission values for report printing and export: a status with
 * message and optional file path, and print/export flags.
 */
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Outcome of a report output request.</summary>
    public sealed class ReportOutputResult
    {
        public ReportOutputResult(ReportOutputStatus status, string message = null, string filePath = null)
        {
            Status = status;
            // A null message becomes empty, while FilePath stays null when not given.
            Message = message ?? string.Empty;
            FilePath = filePath;
        }

        public ReportOutputStatus Status { get; }
        public string Message { get; }
        public string FilePath { get; }
    }

    /// <summary>
    /// Immutable flag pair, with All granting both print and export.
    /// </summary>
    public sealed class ReportOutputPermissions
    {
        public ReportOutputPermissions(bool canPrint, bool canExport)
        {
            CanPrint = canPrint;
            CanExport = canExport;
        }

        public bool CanPrint { get; }
        public bool CanExport { get; }

        /// <summary>Allows both printing and exporting.</summary>
        public static readonly ReportOutputPermissions All = new ReportOutputPermissions(true, true);
    }
}
