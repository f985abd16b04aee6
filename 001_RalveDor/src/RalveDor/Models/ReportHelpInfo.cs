/*
 * Plain settable data holder for one report's descriptive help text and category; Tags starts as
 * an empty array, not null, unless reassigned.
 */
namespace RalveDor.Models
{
    public class ReportHelpInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public ReportCategory Category { get; set; }
        public string ShortDescription { get; set; }
        public string WhenToUse { get; set; }
        public string ForOwner { get; set; }
        public string[] Tags { get; set; } = System.Array.Empty<string>();
    }
}
