/*
 * Holds settable text properties for one report-center entry, with no logic or validation of its
 * own.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ReportCenterEntry
    {
        public string NavName { get; set; }
        public string Title { get; set; }
        public string GroupTitle { get; set; }
        public string PermissionKey { get; set; }
        public string Description { get; set; }
        public string SearchText { get; set; }
    }
}
