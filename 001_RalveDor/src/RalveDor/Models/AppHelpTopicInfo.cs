/*
 * A plain record for one help topic: key, title, category and three text fields, all settable and
 * unchecked.
 */
namespace RalveDor.Models
{
    /// <summary>One help topic of <see cref="AppHelpCatalog"/>.</summary>
    public sealed class AppHelpTopicInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public AppHelpCategory Category { get; set; }
        public string ShortDescription { get; set; }
        public string Steps { get; set; }
        public string TipsForOwner { get; set; }
    }
}
