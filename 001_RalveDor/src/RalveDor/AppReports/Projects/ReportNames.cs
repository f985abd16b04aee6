/*
 * Lists the project position report's column keys as public constants inside an internal class, so
 * they are reachable only within this assembly.
 */
namespace RalveDor.AppReports.Projects
{
    /// <summary>
    /// Column keys of the project position report, named by its callers: each is its own name.
    /// </summary>
    internal static class ReportNames
    {
        /// <summary>
        /// These are string literals rather than nameof values, so renaming a member leaves its key
        /// unchanged, and a key changes only when its literal is edited.
        /// </summary>
        public const string CountEmpShift = "CountEmpShift";
        public const string Expens = "Expens";
        public const string KhazenaProjectAll = "KhazenaProjectAll";
        public const string KhazenaSelfAll = "KhazenaSelfAll";
        public const string KhazenaSelfBank = "KhazenaSelfBank";
        public const string KhazenaSelfCash = "KhazenaSelfCash";
        public const string MaintainService = "MaintainService";
        public const string ProjectId = "ProjectId";
        public const string ProjectName = "ProjectName";
        public const string RowType = "RowType";
        public const string Shift = "Shift";
        public const string SubTotalRow = "SubTotalRow";
        public const string TotalLabel = "TotalLabel";
        public const string TotalSale = "TotalSale";
        public const string Warning = "Warning";
    }
}
